// Herald client: shows the signed-in user's pending notices as pop-ups, one at a time, oldest first.
// It loads with the web client's index.html, before anyone has signed in, and carries no server data.
(function () {
    'use strict';

    var userId = null;
    var queue = [];
    var popup = null;
    var loading = false;

    function closePopup() {
        if (popup) {
            clearInterval(popup.timer);
            popup.overlay.remove();
            popup = null;
        }
    }

    // Fetches the pending notices again, unless a fetch is under way or the same user is still
    // answering a pop-up. Once nobody is signed in, a pop-up still open is closed.
    function refresh() {
        var api = window.ApiClient;
        var currentUserId = api && api.getCurrentUserId();
        if (!currentUserId) {
            closePopup();
            return;
        }

        if (loading || (popup && currentUserId === userId)) {
            return;
        }

        closePopup();
        userId = currentUserId;
        loading = true;
        api.getJSON(api.getUrl('Herald/Notices/Pending')).then(function (notices) {
            loading = false;
            queue = notices;
            showNext(api);
        }, function () {
            loading = false;
        });
    }

    function showNext(api) {
        var notice = queue.shift();
        if (!notice) {
            return;
        }

        var overlay = document.createElement('div');
        overlay.setAttribute('data-herald-notice', notice.Id);
        overlay.style.cssText = 'position:fixed;inset:0;z-index:10000;display:flex;align-items:center;justify-content:center;background:rgba(0,0,0,.6)';
        var box = document.createElement('div');
        box.setAttribute('role', 'dialog');
        box.style.cssText = 'max-width:40em;max-height:80vh;overflow:auto;padding:1.5em;background:#202020;color:#eee;border-radius:.5em';
        var title = document.createElement('h2');
        title.textContent = notice.Title;
        var body = document.createElement('div');
        body.style.whiteSpace = 'pre-wrap';
        body.textContent = notice.Body;
        var button = document.createElement('button');
        button.type = 'button';
        box.append(title, body, button);
        overlay.appendChild(box);
        document.body.appendChild(overlay);
        var shown = popup = { overlay: overlay, timer: null };

        var action = notice.RequireAccept ? 'Accepted' : 'Dismissed';
        if (notice.RequireAccept) {
            var wait = notice.AcceptDelaySeconds;
            var tick = function () {
                button.disabled = wait > 0;
                button.textContent = wait > 0 ? 'Accept (' + wait + ')' : 'Accept';
                if (wait-- <= 0) {
                    clearInterval(shown.timer);
                }
            };
            tick();
            popup.timer = setInterval(tick, 1000);
        } else {
            button.textContent = 'Dismiss';
        }

        button.addEventListener('click', function () {
            button.disabled = true;
            api.ajax({
                type: 'POST',
                url: api.getUrl('Herald/Notices/' + notice.Id + '/Ack'),
                data: JSON.stringify({ Revision: notice.Revision, Action: action }),
                contentType: 'application/json'
            }).then(function () {
                closePopup();
                showNext(api);
            }, function (response) {
                closePopup();
                // 409: the notice changed since it was fetched, so fetch again; otherwise (404: it
                // is gone) go on with the next one.
                if (response && response.status === 409) {
                    refresh();
                } else {
                    showNext(api);
                }
            });
        });
    }

    // Looks again when the user signs in or out, signs in as someone else, or comes back to the app.
    setInterval(function () {
        var api = window.ApiClient;
        if (api && api.getCurrentUserId() !== userId) {
            refresh();
        }
    }, 2000);
    document.addEventListener('viewshow', refresh);
    document.addEventListener('visibilitychange', function () {
        if (!document.hidden) {
            refresh();
        }
    });
})();
