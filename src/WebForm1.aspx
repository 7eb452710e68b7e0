<%@ Page Language="C#" Inherits="LifeTracks_WebRole.WebForm1" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>LifeTracks sign-in</title>
</head>
<body>
    <form id="form1" runat="server">
        <live:IDLoginStatus ID="IDLoginStatus1" runat="server" />
    </form>
</body>
</html>
