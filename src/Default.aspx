<%@ Page Language="C#" Inherits="LifeTracks_WebRole._Default" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
    <title>LifeTracks</title>
</head>
<body>
    <form id="form1" runat="server">
        <live:IDLoginStatus ID="IDLoginStatus1" runat="server" />
        <h1><asp:Label ID="LabelWelcome" runat="server" /></h1>
        <p>
            <asp:HyperLink ID="linkPostContent" runat="server" NavigateUrl="Default.aspx?act=content" Text="Post" />
            <asp:HyperLink ID="linkEditProfile" runat="server" NavigateUrl="Default.aspx?act=profile" Text="Profile" />
            <asp:HyperLink ID="linkMemberList" runat="server" NavigateUrl="Default.aspx?act=memberlist" Text="Members" />
        </p>
        <asp:Calendar ID="MyCalendar" runat="server" OnDayRender="MyCalendar_DayRender" OnSelectionChanged="MyCalendar_SelectionChanged" />
        <asp:Panel ID="panelTimeline" runat="server">
            <asp:Label ID="labelTimeline" runat="server" />
            <table><tr>
                <td><asp:Label ID="labelLeftItemContent" runat="server" /></td>
                <td><asp:Label ID="labelCenterItemContent" runat="server" /></td>
                <td><asp:Label ID="labelRightItemContent" runat="server" /></td>
            </tr></table>
        </asp:Panel>
        <asp:Panel ID="panelProfile" runat="server">
            First name <asp:TextBox ID="textBoxFirstName" runat="server" /><br />
            Last name <asp:TextBox ID="textBoxLastName" runat="server" /><br />
            Tag line <asp:TextBox ID="textBoxTagLine" runat="server" /><br />
            Gender <asp:TextBox ID="textBoxGender" runat="server" /><br />
            Birthday <asp:TextBox ID="textBoxBirthday" runat="server" /><br />
            Email <asp:TextBox ID="textBoxEmail" runat="server" /><br />
            <asp:Button ID="buttonSaveProfile" runat="server" Text="Save" OnClick="ButtonSaveProfile_Click" />
            <asp:Button ID="buttonCancelProfile" runat="server" Text="Cancel" OnClick="ButtonCancelProfile_Click" />
        </asp:Panel>
        <asp:Panel ID="panelContent" runat="server">
            Date <dp:DatePicker ID="DatePickerContent" runat="server" /><br />
            Title <asp:TextBox ID="textBoxContentTitle" runat="server" /><br />
            Note <asp:TextBox ID="textBoxNote" runat="server" TextMode="MultiLine" /><br />
            Type <asp:TextBox ID="textBoxContentType" runat="server" /><br />
            Picture link <asp:TextBox ID="textBoxImageLink" runat="server" /><br />
            Audio link <asp:TextBox ID="textBoxAudioLink" runat="server" /><br />
            Video link <asp:TextBox ID="textBoxVideoLink" runat="server" /><br />
            Page link <asp:TextBox ID="textBoxPageLink" runat="server" /><br />
            <asp:Button ID="buttonSaveContent" runat="server" Text="Save" OnClick="ButtonSaveContent_Click" />
            <asp:Button ID="buttonCancelContent" runat="server" Text="Cancel" OnClick="ButtonCancelContent_Click" />
        </asp:Panel>
        <asp:Panel ID="panelMemberList" runat="server" Visible="false">
            <asp:Label ID="labelMemberList" runat="server" />
        </asp:Panel>
        <asp:Label ID="LabelDebug" runat="server" />
    </form>
</body>
</html>
