<%@ WebHandler Language="C#" Class="LiuYanban.MessageNew" %>
