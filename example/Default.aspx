<%@ Page Language="C#" Inherits="PeldaVel.Biz.UI.ViewStateEliminator.BaseNoViewStatePage" %>
<script runat="server">
    // The list box's items survive postbacks only through view state.
    protected void Add_Click(object sender, EventArgs e)
    {
        Items.Items.Add(Item.Text);
    }
</script>
<html>
<body>
    <form runat="server">
        <asp:TextBox ID="Item" runat="server" />
        <asp:Button ID="Add" runat="server" Text="Add" OnClick="Add_Click" />
        <asp:ListBox ID="Items" runat="server" />
    </form>
</body>
</html>
