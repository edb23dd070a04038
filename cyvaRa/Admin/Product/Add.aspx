<%@ Page Title="添加产品" Language="C#" MasterPageFile="~/Masters/Sys.Master" AutoEventWireup="true" CodeBehind="Add.aspx.cs" Inherits="cyvaRa.Admin.Product.Add" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server">
    <script src="/Res.ashx?f=/Scripts/items.js"></script>
</asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <form id="form1" runat="server">
        <h3>添加产品</h3>
        <p class="error" id="errorMsg"><%= errorMsg %></p>
        <p>标题：<asp:TextBox ID="PTitle" runat="server" MaxLength="50" Width="400px"></asp:TextBox></p>
        <p>价格：<asp:TextBox ID="Price" runat="server" Width="100px"></asp:TextBox> 元</p>
        <p>分类：<span id="typeBoxes"></span><asp:HiddenField ID="ServerTypeIDs" runat="server" /></p>
        <p>简介：<br /><asp:TextBox ID="Summary" runat="server" TextMode="MultiLine" Rows="3" Columns="60"></asp:TextBox></p>
        <p>详情（可用 HTML）：<br /><asp:TextBox ID="Info" runat="server" TextMode="MultiLine" Rows="12" Columns="80"></asp:TextBox></p>
        <p>关键字：<asp:TextBox ID="KeyWords" runat="server" Width="400px"></asp:TextBox>
            <button type="button" onclick="kwFill()">从内容提取</button></p>
        <div>图片：<input type="file" id="upfile" accept="image/*" /> <button type="button" onclick="imgUpload()">上传</button>
            <div id="imgs"></div><asp:HiddenField ID="HiddenField1" runat="server" /></div>
        <p>排序：<asp:TextBox ID="ShowIndex" runat="server" Width="60px"></asp:TextBox>（-1 表示按编号排序）</p>
        <p><asp:CheckBox ID="OnSale" runat="server" Text="上架（保存后生成详情页）" Checked="true" /></p>
        <p><asp:Button ID="subBtn" runat="server" Text="保存" OnClick="subBtn_Click" /></p>
    </form>
    <script>
        itemEditor({ kind: 'Product', img: '<%= HiddenField1.ClientID %>', types: '<%= ServerTypeIDs.ClientID %>', kw: '<%= KeyWords.ClientID %>',
            text: ['<%= PTitle.ClientID %>', '<%= Summary.ClientID %>', '<%= Info.ClientID %>'] });
    </script>
</asp:Content>
