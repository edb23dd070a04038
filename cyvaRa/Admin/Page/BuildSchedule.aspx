<%@ Page Title="" Language="C#" MasterPageFile="~/Masters/Sys.Master" AutoEventWireup="true" CodeBehind="BuildSchedule.aspx.cs" Inherits="cyvaRa.Admin.Page.BuildSchedule" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h3>生成进度</h3>
    <table class="list" id="tasks">
        <thead><tr><th>ID</th><th>模板</th><th>进度</th><th>状态</th><th>创建时间</th><th>更新时间</th><th>记录</th><th>操作</th></tr></thead>
        <tbody></tbody>
    </table>
    <p id="pager"></p>
    <script>
        var STATUS = ['等待', '生成中', '完成', '已停止'], index = 0;
        function time(s) { return esc(String(s).replace('T', ' ').substr(0, 19)); }
        function load(i) {
            index = i;
            svcJson('Page_Task_Get', { pageIndex: i, showLength: 20 }, function (r) {
                var h = '';
                r.pageResult.forEach(function (t) {
                    var pct = t.TotalCount > 0 ? Math.min(100, Math.round(t.BuildCount * 100 / t.TotalCount)) : 0;
                    h += '<tr id="task' + t.ID + '"><td>' + t.ID + '</td><td>' + esc(t.PageName) + ' (' + t.PageID + ')</td><td><progress max="100" value="' + pct + '"></progress> '
                        + t.BuildCount + '/' + t.TotalCount + '</td><td>' + STATUS[t.Status] + '</td><td>' + time(t.CreateDate) + '</td><td>' + time(t.LastUpdateTime)
                        + '</td><td><small>' + esc(t.BuildHistory).replace(/&lt;br \/&gt;/g, '<br />') + '</small></td><td>'
                        + (t.Status < 2 ? '<a href="javascript:stop(' + t.ID + ')">停止</a>' : '<a href="javascript:start(' + t.ID + ')">重新开始</a>') + '</td></tr>';
                });
                document.querySelector('#tasks tbody').innerHTML = h;
                var g = '';
                for (var k = 0; k < r.pageCount; k++) g += k == i ? ' <b>' + (k + 1) + '</b>' : ' <a href="javascript:load(' + k + ')">' + (k + 1) + '</a>';
                $id('pager').innerHTML = r.pageCount > 1 ? '页码：' + g : '';
            });
        }
        function stop(id) { svc('Page_Task_Stop', { _TaskID: id }, function () { load(index); }); }
        function start(id) { svc('Page_Task_Start', { _TaskID: id }, function () { load(index); }); }
        load(0);
        setInterval(function () { load(index); }, 3000);
    </script>
</asp:Content>
