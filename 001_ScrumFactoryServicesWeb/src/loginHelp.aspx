<%@ Page Language="C#" AutoEventWireup="true" Inherits="ScrumFactory.Services.Web.loginHelp" %>
<!DOCTYPE html>
<html>
<head><title>Login help</title></head>
<body>
    <p>Connect to server at: http://<%= SERVER_NAME %><%= APPLICATION_NAME %></p>
</body>
</html>
