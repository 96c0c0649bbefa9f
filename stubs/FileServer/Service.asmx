<%@ WebService Language="C#" Class="FileServer.Service, FileServer" %>
