<%@ Page Title="" Language="C#" MasterPageFile="~/Masters/Sys.Master" AutoEventWireup="true" CodeBehind="Platforms.aspx.cs" Inherits="cyvaRa.Admin.Site.Platforms" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h3>合作平台</h3>
    <form id="form1" runat="server" enctype="multipart/form-data">
        <p>网站名称：<asp:TextBox ID="TextBox1" runat="server"></asp:TextBox></p>
        <p>网址：<asp:TextBox ID="TextBox2" runat="server" Columns="60"></asp:TextBox></p>
        <p>LOGO（宽50px高50px，2MB以内）：<asp:FileUpload ID="ImgUpload" runat="server" /></p>
        <p><asp:Button ID="Button1" runat="server" Text="添加" OnClick="Button1_Click" /></p>
        <asp:GridView ID="GridView1" runat="server" DataSourceID="SqlDataSource1" AutoGenerateColumns="false" CssClass="list" EmptyDataText="还没有合作平台。">
            <Columns>
                <asp:BoundField DataField="ID" HeaderText="ID" />
                <asp:TemplateField HeaderText="LOGO"><ItemTemplate><img src="<%# Server.HtmlEncode(Convert.ToString(Eval("Image"))) %>" width="50" height="50" alt="" /><input type="hidden" id="img<%# Eval("ID") %>" value="<%# Server.HtmlEncode(Convert.ToString(Eval("Image"))) %>" /></ItemTemplate></asp:TemplateField>
                <asp:TemplateField HeaderText="名称"><ItemTemplate><input id="name<%# Eval("ID") %>" value="<%# Server.HtmlEncode(Convert.ToString(Eval("Name"))) %>" /></ItemTemplate></asp:TemplateField>
                <asp:TemplateField HeaderText="网址"><ItemTemplate><input id="link<%# Eval("ID") %>" value="<%# Server.HtmlEncode(Convert.ToString(Eval("Link"))) %>" /></ItemTemplate></asp:TemplateField>
                <asp:TemplateField HeaderText="备注"><ItemTemplate><input id="remark<%# Eval("ID") %>" value="<%# Server.HtmlEncode(Convert.ToString(Eval("Remark"))) %>" /></ItemTemplate></asp:TemplateField>
                <asp:TemplateField HeaderText="JSSDK"><ItemTemplate><textarea id="jssdk<%# Eval("ID") %>" rows="2" cols="30"><%# Server.HtmlEncode(Convert.ToString(Eval("JSSDK"))) %></textarea></ItemTemplate></asp:TemplateField>
                <asp:TemplateField HeaderText="操作"><ItemTemplate><button type="button" onclick="platSave(<%# Eval("ID") %>)">保存</button> <button type="button" onclick="platDel(<%# Eval("ID") %>)">删除</button></ItemTemplate></asp:TemplateField>
            </Columns>
        </asp:GridView>
        <asp:SqlDataSource ID="SqlDataSource1" runat="server" ConnectionString="<%$ ConnectionStrings:cyvaRa_Select %>" SelectCommand="SELECT ID, Name, Image, Link, JSSDK, Remark, CreateDate FROM yy_Platforms ORDER BY ID DESC"></asp:SqlDataSource>
    </form>
    <p id="msg" class="error"></p>
    <script>
        function platSave(id) {
            var e = encodeURIComponent, v = function (k) { return e($id(k + id).value); };
            svc('Platform_Update', { entity: { ID: id, Name: v('name'), Link: v('link'), Image: v('img'), Remark: v('remark'), JSSDK: v('jssdk') } }, function (d) {
                $id('msg').textContent = d === '1' ? '已保存。' : d;
            });
        }
        function platDel(id) {
            if (confirm('确定删除这个合作平台吗？')) svc('Platform_Delete', { ID: id }, function (d) { if (d === '1') location.reload(); else $id('msg').textContent = d; });
        }
    </script>
</asp:Content>
