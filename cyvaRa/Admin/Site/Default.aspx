<%@ Page Title="系统首页" Language="C#" MasterPageFile="~/Masters/Sys.Master" AutoEventWireup="true" Inherits="System.Web.UI.Page" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h3>访问统计</h3>
    <p>统计范围：
        <select id="statRes" onchange="statsLoad('News', 0); statsLoad('Product', 0)">
            <option value="1">今天（每 3 小时）</option>
            <option value="2">最近 7 天（每天）</option>
            <option value="3">今年（每月）</option>
        </select></p>
    <h4>新闻访问</h4>
    <table class="list" id="statNews"></table>
    <p id="statNewsPager"></p>
    <h4>产品访问</h4>
    <table class="list" id="statProduct"></table>
    <p id="statProductPager"></p>
    <script>
        // Statistics_News / Statistics_Product: {pagecount: 条目总数, result: {标题: [[列, 次数], ...]}}
        function statsLoad(kind, page) {
            var res = +$id('statRes').value, size = 10;
            svcJson('Statistics_' + kind, { Resolution: res, PageIndex: page, ShowLength: size }, function (r) {
                var cols = [], i;
                if (res === 1) for (i = 0; i < 8; i++) cols.push(i * 3 + '-' + (i * 3 + 3) + '时');
                else if (res === 2) for (i = 6; i >= 0; i--) cols.push(i === 0 ? '今天' : i + '天前');
                else for (i = 1; i <= 12; i++) cols.push(i + '月');
                var h = '<tr><th>标题</th><th>' + cols.join('</th><th>') + '</th><th>合计</th></tr>', n = 0;
                for (var title in r.result) {
                    var sum = 0;
                    h += '<tr><td>' + esc(title) + '</td>';
                    r.result[title].forEach(function (c) { sum += c[1]; h += '<td>' + c[1] + '</td>'; });
                    h += '<td>' + sum + '</td></tr>';
                    n++;
                }
                if (!n) h += '<tr><td colspan="' + (cols.length + 2) + '">暂无访问</td></tr>';
                $id('stat' + kind).innerHTML = h;
                var pages = Math.ceil(r.pagecount / size), p = '';
                for (i = 0; i < pages && pages > 1; i++)
                    p += i === page ? ' <b>' + (i + 1) + '</b>' : ' <a href="#" onclick="statsLoad(\'' + kind + '\',' + i + ');return false">' + (i + 1) + '</a>';
                $id('stat' + kind + 'Pager').innerHTML = p;
            });
        }
        statsLoad('News', 0);
        statsLoad('Product', 0);
    </script>
</asp:Content>
