<%@ Page Title="" Language="C#" MasterPageFile="~/Masters/Sys.Master" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="cyvaRa.Admin.Message.Default" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h3>留言管理</h3>
    <form id="form1" runat="server">
        <asp:GridView ID="GridView1" runat="server" DataSourceID="SqlDataSource1" AutoGenerateColumns="false" CssClass="list" AllowPaging="true" PageSize="20" EmptyDataText="还没有留言。">
            <Columns>
                <asp:BoundField DataField="ID" HeaderText="ID" />
                <asp:BoundField DataField="LMName" HeaderText="姓名" />
                <asp:BoundField DataField="LMEmail" HeaderText="邮箱" />
                <asp:BoundField DataField="LMPhone" HeaderText="电话" />
                <asp:BoundField DataField="LMAddress" HeaderText="地址" />
                <asp:BoundField DataField="LMMsg" HeaderText="留言" />
                <asp:BoundField DataField="CreateDate" HeaderText="时间" DataFormatString="{0:yyyy-MM-dd HH:mm}" />
            </Columns>
        </asp:GridView>
        <asp:SqlDataSource ID="SqlDataSource1" runat="server" ConnectionString="<%$ ConnectionStrings:cyvaRa_Select %>" SelectCommand="SELECT ID, LMName, LMEmail, LMPhone, LMAddress, LMMsg, CreateDate FROM yy_Message ORDER BY ID DESC"></asp:SqlDataSource>
    </form>
</asp:Content>
