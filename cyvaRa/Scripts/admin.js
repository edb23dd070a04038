// 后台页面调用 Services/SiteService.asmx 的公共脚本
// 服务端会对其做 UrlDecode 的字符串参数（Page_*、Platform_*、Request*），调用前用 encodeURIComponent 编码
function svc(method, args, done) {
    var xhr = new XMLHttpRequest();
    xhr.open('POST', '/Services/SiteService.asmx/' + method, true);
    xhr.setRequestHeader('Content-Type', 'application/json; charset=utf-8');
    xhr.onload = function () {
        var d = xhr.status === 200 ? JSON.parse(xhr.responseText).d : xhr.responseText;
        if (done) done(d);
    };
    xhr.send(JSON.stringify(args || {}));
}
function svcJson(method, args, done) {
    svc(method, args, function (d) { var r = null; try { r = JSON.parse(d); } catch (e) { alert(d); } if (r) done(r); });
}
function esc(s) {
    return String(s == null ? '' : s).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/"/g, '&quot;');
}
function $id(id) { return document.getElementById(id); }
