// Lists every video of videoLib as one .page (in the order of allVideos) and filters them by tag.
// The export inserts its tag dropdown code before the last closing of this file.
document.addEventListener('DOMContentLoaded', () => {
    const allVideos = [];
    const tagData = {};
    videoLib.forEach(cat => cat.items.forEach(item => {
        const file = cat.category + '/' + item.f;
        allVideos.push({ file: file, dir: cat.category, name: item.f, section: cat.sectionName, note: item.m, url: item.u });
        tagData[file] = item.t;
    }));

    const pages = document.getElementById('pages');
    allVideos.forEach(v => {
        const page = document.createElement('div');
        page.className = 'page';
        const thumb = 'Videos/' + v.dir + '/Thumbnails/' + v.name.replace(/\.[^.]*$/, '.jpg');
        const media = /\.(jpe?g|png)$/i.test(v.name) ? document.createElement('img') : document.createElement('video');
        if (media.tagName === 'VIDEO') { media.controls = true; media.poster = thumb; }
        media.src = 'Videos/' + v.file;
        const title = document.createElement('h3');
        title.textContent = v.section + ' ' + v.name;
        const note = document.createElement('p');
        note.textContent = v.note + (tagData[v.file] ? ' [' + tagData[v.file] + ']' : '');
        page.append(title, media, note);
        if (v.url) {
            const link = document.createElement('a');
            link.href = v.url;
            link.textContent = v.url;
            page.append(link);
        }
        pages.append(page);
    });

    const search = document.getElementById('tag-search');
    if (search.tagName === 'INPUT') {
        search.addEventListener('input', () => {
            const keyword = search.value.toLowerCase();
            document.querySelectorAll('.page').forEach((page, index) => {
                page.style.display = (tagData[allVideos[index].file] || '').toLowerCase().includes(keyword) ? 'block' : 'none';
            });
        });
    }
});
