// Stand-in for the NVelocity template engine (not served by NuGet here): only the members that
// src/Common_Nvelocity.cs calls. It renders $name, $name.Member.Member (a public property, else a
// string indexer such as DataRow's), #foreach($x in $list)...#end and #if($ref)...#else...#end
// from UTF-8 files under "file.resource.loader.path".
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Commons.Collections
{
    /// <summary>
    /// Template cuts the source with one regex into a tree of nodes, recursing at each #if or
    /// #foreach until its #else or #end; Merge walks that tree, resolving dotted references through
    /// the context by reflection.
    /// </summary>
    public class ExtendedProperties : Dictionary<string, object>
    {
        public void AddProperty(string key, object value)
        {
            this[key] = value;
        }
    }
}

namespace NVelocity
{
    public class VelocityContext : Dictionary<string, object>
    {
        public void Put(string key, object value)
        {
            this[key] = value;
        }
    }

    public class Template
    {
        /// <summary>
        /// Quiet ($!name) and formal (${name}) references don't match this regex, and neither do
        /// directives such as #set or #parse, so they come out as literal text, whereas NVelocity
        /// evaluates them.
        /// </summary>
        static readonly Regex Token = new Regex(
            @"#foreach\s*\(\s*\$(\w+)\s+in\s+\$([\w.]+)\s*\)|#if\s*\(\s*\$([\w.]+)\s*\)|#else|#end|\$([A-Za-z]\w*(?:\.[A-Za-z]\w*)*)");

        // A node is plain text (Text), a reference (Path), #if (Path, Body, Else) or #foreach (Name, Path, Body).
        class Node
        {
            public string Text, Name, Path;
            public bool IsIf;
            public List<Node> Body, Else;
        }

        readonly List<Node> nodes;

        internal Template(string source)
        {
            int pos = 0;
            string stop;
            // A stray top-level #end or #else silently drops the rest of the template, and an
            // unclosed block runs to the end; NVelocity reports both as parse errors.
            nodes = Parse(source, ref pos, out stop);
        }

        static List<Node> Parse(string source, ref int pos, out string stop)
        {
            var list = new List<Node>();
            while (true)
            {
                Match m = Token.Match(source, pos);
                int end = m.Success ? m.Index : source.Length;
                if (end > pos)
                {
                    list.Add(new Node { Text = source.Substring(pos, end - pos) });
                }
                if (!m.Success)
                {
                    pos = source.Length;
                    stop = null;
                    return list;
                }
                pos = m.Index + m.Length;
                if (m.Value == "#end" || m.Value == "#else")
                {
                    stop = m.Value;
                    return list;
                }
                if (m.Groups[4].Success)
                {
                    list.Add(new Node { Text = m.Value, Path = m.Groups[4].Value });
                    continue;
                }
                var node = new Node { IsIf = m.Groups[3].Success, Name = m.Groups[1].Value };
                node.Path = node.IsIf ? m.Groups[3].Value : m.Groups[2].Value;
                node.Body = Parse(source, ref pos, out stop);
                if (stop == "#else")
                {
                    node.Else = Parse(source, ref pos, out stop);
                }
                list.Add(node);
            }
        }

        public void Merge(VelocityContext context, TextWriter writer)
        {
            Render(nodes, context, writer);
        }

        static void Render(List<Node> list, VelocityContext context, TextWriter writer)
        {
            foreach (Node node in list)
            {
                if (node.Path == null)
                {
                    writer.Write(node.Text);
                }
                else if (node.Body == null)
                {
                    // An unresolved reference is written as it stands.
                    writer.Write(Resolve(node.Path, context) ?? node.Text);
                }
                else if (node.IsIf)
                {
                    object value = Resolve(node.Path, context);
                    bool isTrue = value is bool ? (bool)value : value != null;
                    if (isTrue || node.Else != null)
                    {
                        Render(isTrue ? node.Body : node.Else, context, writer);
                    }
                }
                else if (Resolve(node.Path, context) is IEnumerable items)
                {
                    foreach (object item in items)
                    {
                        context[node.Name] = item;
                        Render(node.Body, context, writer);
                    }
                }
            }
        }

        static object Resolve(string path, VelocityContext context)
        {
            string[] names = path.Split('.');
            object value;
            context.TryGetValue(names[0], out value);
            for (int i = 1; i < names.Length && value != null; i++)
            {
                var type = value.GetType();
                var property = type.GetProperty(names[i]);
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    value = property.GetValue(value, null);
                }
                else
                {
                    var indexer = type.GetProperty("Item", new[] { typeof(string) });
                    value = indexer == null ? null : indexer.GetValue(value, new object[] { names[i] });
                }
            }
            return value;
        }
    }
}

namespace NVelocity.App
{
    public class VelocityEngine
    {
        string path = "";

        public void Init(Commons.Collections.ExtendedProperties properties)
        {
            object value;
            if (properties.TryGetValue("file.resource.loader.path", out value))
            {
                path = (string)value;
            }
        }

        public Template GetTemplate(string name)
        {
            return new Template(File.ReadAllText(Path.Combine(path, name), Encoding.UTF8));
        }
    }
}
