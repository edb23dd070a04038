<%@ Page Title="" Language="C#" MasterPageFile="~/Masters/Sys.Master" AutoEventWireup="true" CodeBehind="Add.aspx.cs" Inherits="cyvaRa.Admin.Page.Add" %>
<asp:Content ID="Content1" ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ID="Content2" ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h3>添加模板</h3>
    <table id="pageForm">
        <tr><td>风格：</td><td><select id="TypeID"></select></td></tr>
        <tr><td>类型：</td><td><select id="PageKind"><option value="0">单页</option><option value="1">新闻列表</option><option value="2">产品列表</option><option value="3">新闻详情</option><option value="4">产品详情</option></select></td></tr>
        <tr><td>名称：</td><td><input id="PageName" size="40" /></td></tr>
        <tr><td>说明：</td><td><input id="Summary" size="60" /></td></tr>
        <tr><td>保存路径：</td><td><input id="SavePath" size="40" /> 例如 /news/list（详情页为 /news/，文件名加上数据ID）</td></tr>
        <tr><td>扩展名：</td><td><input id="ExtensionName" size="8" value=".html" /></td></tr>
        <tr><td>可生成：</td><td><input type="checkbox" id="CanBuild" checked="checked" /> 随“生成网站”一起生成</td></tr>
        <tr><td>模板代码：</td><td><textarea id="PageCode" rows="20" cols="100"></textarea><br />
            标记：{$字段名} 为数据的字段（如 {$Title} {$Info} {$Price}）；列表页中 {loop}…{/loop} 按每条数据重复，{$PageIndex} {$PageCount} 为页码。</td></tr>
    </table>
    <p><button type="button" id="save" onclick="save()">保存</button> <span id="msg" class="error"></span></p>
    <script>
        function save() {
            var e = encodeURIComponent, a = {
                _TypeID: +$id('TypeID').value, _PageKind: +$id('PageKind').value, _PageName: e($id('PageName').value), _PageCode: e($id('PageCode').value),
                _Summary: e($id('Summary').value), _SavePath: e($id('SavePath').value), _CanBuild: $id('CanBuild').checked ? 1 : 0, _ExtensionName: e($id('ExtensionName').value)
            };
            if (typeof PageID != 'undefined') a._PageID = PageID;
            svc(typeof PageID != 'undefined' ? 'Page_Update' : 'Page_Add', a, function (d) {
                if (d === '1') location.href = 'Default.aspx?t=' + a._TypeID; else $id('msg').textContent = d;
            });
        }
        function types(selected) {
            svcJson('Page_Type_Get', { pageIndex: 0, showLength: 1000 }, function (r) {
                $id('TypeID').innerHTML = r.pageResult.map(function (t) { return '<option value="' + t.ID + '"' + (t.ID == selected ? ' selected' : '') + '>' + esc(t.Name) + '</option>'; }).join('');
            });
        }
    </script>
    <script>
        var m = /[?&]t=(\d+)/.exec(location.search);
        types(m ? +m[1] : 0);
    </script>
</asp:Content>
