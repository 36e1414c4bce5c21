/*
 * Shows the preview's settings box on the app's account page: a button that asks the host to
 * choose the storage location, one that asks it to check for an update, and a line with the host's
 * replies. Elsewhere, or outside the host, it does nothing.
 */
(function () {
    var webview = window.chrome && window.chrome.webview;
    if (!webview) { return; }
    var box = null;
    var reply = null;

    function isAccountPage() {
        return location.protocol === "https:" && location.host === "app.player-portal.example" &&
            location.pathname.replace(/\/+$/, "") === "/account";
    }

    function button(text, message) {
        var element = document.createElement("button");
        element.type = "button";
        element.textContent = text;
        element.style.marginRight = "8px";
        element.addEventListener("click", function () { webview.postMessage(message); });
        return element;
    }

    function update() {
        if (!isAccountPage()) {
            if (box) { box.remove(); box = null; }
            return;
        }
        if (box || !document.body) { return; }
        box = document.createElement("div");
        box.style.cssText = "position:fixed;right:16px;bottom:16px;z-index:2147483647;padding:12px;" +
            "background:#f6f4e9;color:#1d3728;border:1px solid #1d3728;border-radius:6px;font:14px sans-serif";
        reply = document.createElement("div");
        reply.style.marginTop = "8px";
        box.appendChild(button("选择安装位置", "solnetia-preview-storage"));
        box.appendChild(button("检查轻量版更新", "solnetia-preview-check-update"));
        box.appendChild(reply);
        document.body.appendChild(box);
        // A notice from before a reload is shown again.
        webview.postMessage("solnetia-preview-storage-status");
    }

    webview.addEventListener("message", function (event) {
        var text = typeof event.data === "string" ? event.data : "";
        var prefix = text.indexOf("storage:") === 0 ? "storage:" : text.indexOf("update:") === 0 ? "update:" : null;
        if (prefix && reply) { reply.textContent = text.slice(prefix.length); }
    });

    // The account page can also be reached by an in-page address change.
    ["pushState", "replaceState"].forEach(function (name) {
        var original = history[name];
        history[name] = function () {
            var result = original.apply(this, arguments);
            update();
            return result;
        };
    });
    window.addEventListener("popstate", update);
    window.addEventListener("hashchange", update);
    if (document.readyState === "loading") { document.addEventListener("DOMContentLoaded", update); } else { update(); }
})();
