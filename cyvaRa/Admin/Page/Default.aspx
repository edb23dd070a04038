<%@ Page Title="" Language="C#" MasterPageFile="~/Masters/Sys.Master" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="cyvaRa.Admin.Page.Default" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h3>模板列表 <small id="typeName"><%= Server.HtmlEncode(pageTypeName) %></small></h3>
    <p><a href="Add.aspx?t=<%= t %>">添加模板</a> | <a href="Types.aspx">风格管理</a> | <a href="/Admin/Site/BuildPages.aspx?s=<%= t %>">生成本风格</a></p>
    <table class="list" id="pages">
        <thead><tr><th>ID</th><th>名称</th><th>类型</th><th>说明</th><th>可生成</th><th>创建时间</th><th>操作</th></tr></thead>
        <tbody></tbody>
    </table>
    <p id="pager"></p>
    <p id="msg" class="error"></p>
    <script>
        var T = <%= t %>, KINDS = ['单页', '新闻列表', '产品列表', '新闻详情', '产品详情'], index = 0;
        function load(i) {
            index = i;
            svcJson('Page_Get', { pageIndex: i, showLength: 20, typeID: T }, function (r) {
                var h = '';
                r.pageResult.forEach(function (p) {
                    h += '<tr id="page' + p.ID + '"><td>' + p.ID + '</td><td>' + esc(p.PageName) + '</td><td>' + esc(KINDS[p.PageKind]) + '</td><td>' + esc(p.Summary)
                        + '</td><td>' + (p.CanBuild == 1 ? '是' : '否') + '</td><td>' + esc(String(p.CreateDate).replace('T', ' ').substr(0, 19))
                        + '</td><td><a href="Edit.aspx?id=' + p.ID + '">编辑</a> <a href="javascript:build(' + p.ID + ',' + p.PageKind + ')">生成</a> <a href="javascript:del(' + p.ID + ')">删除</a></td></tr>';
                });
                document.querySelector('#pages tbody').innerHTML = h;
                var g = '';
                for (var k = 0; k < r.pageCount; k++) g += k == i ? ' <b>' + (k + 1) + '</b>' : ' <a href="javascript:load(' + k + ')">' + (k + 1) + '</a>';
                $id('pager').innerHTML = r.pageCount > 1 ? '页码：' + g : '';
            });
        }
        function build(id, kind) {
            var dataId = 0;
            if (kind == 3 || kind == 4) {
                dataId = parseInt(prompt(kind == 3 ? '要生成的新闻ID：' : '要生成的产品ID：', ''), 10);
                if (!(dataId > 0)) return;
            }
            svc('Page_Build', { PageID: id, DataID: dataId }, function (d) {
                $id('msg').innerHTML = d === '1' ? '已加入生成队列，<a href="BuildSchedule.aspx">查看生成进度</a>。' : esc(d);
            });
        }
        function del(id) {
            if (!confirm('确定删除这个模板吗？')) return;
            svc('Page_Delete', { pageID: id }, function (d) { if (d === '1') load(index); else $id('msg').textContent = d; });
        }
        load(0);
    </script>
</asp:Content>
