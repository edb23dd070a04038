<%@ Page Title="" Language="C#" MasterPageFile="~/Masters/Sys.Master" AutoEventWireup="true" CodeBehind="Types.aspx.cs" Inherits="cyvaRa.Admin.Page.Types" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h3>风格管理</h3>
    <table class="list" id="types">
        <thead><tr><th>ID</th><th>名称</th><th>版本</th><th>模板数</th><th>创建时间</th><th>操作</th></tr></thead>
        <tbody></tbody>
    </table>
    <p>新风格：名称 <input id="newName" /> 版本 <input id="newVersion" size="4" value="1" /> <button type="button" onclick="add()">添加</button> <span id="msg" class="error"></span></p>
    <h3>导入皮肤</h3>
    <form id="Form__1" runat="server" enctype="multipart/form-data">
        <p>皮肤包（.zip，解压到 /Skin/）：<asp:FileUpload ID="FileUpload1" runat="server" /> <input type="submit" name="import" value="导入" /></p>
    </form>
    <p class="error" id="errorMsg"><%= IsPostBack && ErrorMsg == "" ? "导入成功。" : Server.HtmlEncode(ErrorMsg) %></p>
    <script>
        function load() {
            svcJson('Page_Type_Get', { pageIndex: 0, showLength: 1000 }, function (r) {
                document.querySelector('#types tbody').innerHTML = r.pageResult.map(function (t) {
                    return '<tr id="type' + t.ID + '"><td>' + t.ID + '</td><td>' + esc(t.Name) + '</td><td>' + t.Version + '</td><td>' + t.MasterCount + '</td><td>'
                        + esc(String(t.CreateDate).replace('T', ' ').substr(0, 19)) + '</td><td><a href="Default.aspx?t=' + t.ID + '">模板</a> <a href="/Admin/Site/BuildPages.aspx?s=' + t.ID
                        + '">生成</a> <a href="javascript:rename(' + t.ID + ')">重命名</a> <a href="javascript:del(' + t.ID + ')">删除</a></td></tr>';
                }).join('');
            });
        }
        function done(d) { if (d === '1') { $id('msg').textContent = ''; load(); } else $id('msg').textContent = d; }
        function add() { svc('Page_Type_Add', { pid: parseInt($id('newVersion').value, 10) || 1, newName: $id('newName').value }, done); }
        function rename(id) { var n = prompt('新的风格名称：', ''); if (n != null) svc('Page_Type_Update', { typeID: id, newName: n }, done); }
        function del(id) { if (confirm('确定删除这个风格吗？')) svc('Page_Type_Delete', { typeID: id }, done); }
        load();
    </script>
</asp:Content>
