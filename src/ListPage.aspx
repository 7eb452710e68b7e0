<%@ Page Language="C#" MasterPageFile="~/LifeTracks.Master" Inherits="LifeTracks_WebRole.ListPage" ValidateRequest="false" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <asp:Panel ID="panelLists" runat="server">
        <table><tr>
            <td>Members<br />
                <asp:ListBox ID="listBoxMembers" runat="server" Rows="10" /><br />
                <asp:Button ID="buttonAddFriend" runat="server" Text="Add" OnClick="ButtonAddFriend_Click" /></td>
            <td><asp:Label ID="labelList" runat="server" /><br />
                <asp:ListBox ID="listBoxFriends" runat="server" Rows="10" /><br />
                <asp:Button ID="buttonViewFriend" runat="server" Text="View" OnClick="ButtonViewFriend_Click" />
                <asp:Button ID="buttonRemoveFriend" runat="server" Text="Remove" OnClick="ButtonRemoveFriend_Click" /></td>
        </tr></table>
    </asp:Panel>
</asp:Content>
