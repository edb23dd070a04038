// 新闻/产品后台页面的公共脚本（需先载入 admin.js）：分类管理、编辑页（图片、分类、关键字）、列表勾选删除
// kind 为 'News' 或 'Product'，对应 SiteService 的 News_Type_* / Product_Type_*

// ---- 分类管理页：列表、添加、重命名、删除 ----
var typeKind, typePage = 0;
function typesLoad() {
    svcJson(typeKind + '_Type_Get', { pageIndex: typePage, showLength: 20 }, function (r) {
        var h = '<tr><th>编号</th><th>名称</th><th>操作</th></tr>';
        r.pageResult.forEach(function (t) {
            h += '<tr><td>' + t.ID + '</td><td><input id="typeName' + t.ID + '" value="' + esc(t.Name) + '" /></td><td>' +
                '<button type="button" onclick="typeRename(' + t.ID + ')">重命名</button> ' +
                '<button type="button" onclick="typeDel(' + t.ID + ')">删除</button></td></tr>';
        });
        $id('types').innerHTML = h;
        var p = '';
        for (var i = 0; i < r.pageCount; i++) p += i === typePage ? ' <b>' + (i + 1) + '</b>' : ' <a href="#" onclick="typePage=' + i + ';typesLoad();return false">' + (i + 1) + '</a>';
        $id('typePager').innerHTML = r.pageCount > 1 ? p : '';
    });
}
function typesDone(r) { $id('typeMsg').textContent = r === '1' ? '操作成功' : r; typesLoad(); }
function typeAdd() { svc(typeKind + '_Type_Add', { pid: 0, newName: $id('newTypeName').value }, function (r) { if (r === '1') $id('newTypeName').value = ''; typesDone(r); }); }
function typeRename(id) { svc(typeKind + '_Type_Update', { typeID: id, newName: $id('typeName' + id).value }, typesDone); }
function typeDel(id) { if (confirm('确定删除这个分类？')) svc(typeKind + '_Type_Delete', { typeID: id }, typesDone); }

// ---- 添加/编辑页 ----
// o: { kind, img: 图片列表隐藏域ID, types: 分类ID隐藏域ID, kw: 关键字输入框ID, text: [取关键字的输入框ID], init: { DefaultImg, ImgList } }
function itemEditor(o) {
    var hImg = $id(o.img), hTypes = $id(o.types), imgs = [];
    try { imgs = JSON.parse(hImg.value) || []; } catch (e) { imgs = []; }
    // 编辑页首次打开：由已保存的主图与其它图片组成列表
    if (!imgs.length && o.init && o.init.DefaultImg) {
        imgs.push({ Src: o.init.DefaultImg, IsDefault: true });
        (o.init.ImgList || '').split(',').forEach(function (s) { if (s) imgs.push({ Src: s, IsDefault: false }); });
    }
    function save() {
        hImg.value = imgs.length ? JSON.stringify(imgs) : '';
        var h = '';
        imgs.forEach(function (m, i) {
            h += '<div class="img"><img src="' + esc(m.Src) + '" alt="" height="80" /><br />' +
                '<label><input type="radio" name="mainImg"' + (m.IsDefault ? ' checked' : '') + ' onclick="imgMain(' + i + ')" />主图</label> ' +
                '<button type="button" onclick="imgDel(' + i + ')">移除</button></div>';
        });
        $id('imgs').innerHTML = h || '尚未上传图片';
    }
    window.imgMain = function (i) { imgs.forEach(function (m, j) { m.IsDefault = i === j; }); save(); };
    window.imgDel = function (i) {
        var main = imgs[i].IsDefault;
        imgs.splice(i, 1);
        if (main && imgs.length) imgs[0].IsDefault = true;
        save();
    };
    window.imgUpload = function () {
        var f = $id('upfile').files[0];
        if (!f) { alert('请选择图片'); return; }
        var fd = new FormData(), x = new XMLHttpRequest();
        fd.append('upfile', f);
        fd.append('dir', '1');
        x.open('POST', '/imageUp.ashx', true);
        x.onload = function () {
            // 回答为 {'url':'...','state':'SUCCESS'}（单引号），按字段取值
            var t = x.responseText, url = /'url':'([^']*)'/.exec(t), st = /'state':'([^']*)'/.exec(t);
            if (!url || !st || st[1] !== 'SUCCESS') { alert(st ? st[1] : t); return; }
            imgs.push({ Src: url[1], IsDefault: !imgs.some(function (m) { return m.IsDefault; }) });
            $id('upfile').value = '';
            save();
        };
        x.send(fd);
    };
    window.typesPick = function () {
        var ids = [];
        [].forEach.call(document.querySelectorAll('#typeBoxes input:checked'), function (c) { ids.push(c.value); });
        hTypes.value = ids.join(',');
    };
    window.kwFill = function () {
        var text = o.text.map(function (id) { return $id(id).value; }).join(' ').replace(/<[^>]*>/g, ' ');
        svc('Keywords_Get', { _Input: text }, function (d) { if (d) $id(o.kw).value = d; });
    };
    svcJson(o.kind + '_Type_Get', { pageIndex: 0, showLength: 1000 }, function (r) {
        var sel = ',' + hTypes.value + ',', h = '';
        r.pageResult.forEach(function (t) {
            h += '<label><input type="checkbox" value="' + t.ID + '"' + (sel.indexOf(',' + t.ID + ',') >= 0 ? ' checked' : '') +
                ' onclick="typesPick()" />' + esc(t.Name) + '</label> ';
        });
        $id('typeBoxes').innerHTML = h || '还没有分类';
    });
    save();
}

// ---- 列表页：勾选多项后删除 ----
function tickAll(c) { [].forEach.call(document.querySelectorAll('input.tick'), function (t) { t.checked = c.checked; }); }
function tickDelete() {
    var ids = [];
    [].forEach.call(document.querySelectorAll('input.tick:checked'), function (t) { ids.push(t.value); });
    if (!ids.length) { alert('请先勾选要删除的项'); return false; }
    document.querySelector('input[id$="ListIDs"]').value = ids.join(',');
    return confirm('确定删除选中的 ' + ids.length + ' 项？');
}
