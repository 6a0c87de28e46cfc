<%@ WebHandler Language="C#" Class="LiuYanban.MessageShow" %>
