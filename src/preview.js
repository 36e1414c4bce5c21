/*
 * Turns the page's context menu off in the preview; the host's F8 calls
 * window.solnetiaPreviewRestoreTools to turn it back on.
 */
(function () {
    var toolsRestored = false;
    document.addEventListener("contextmenu", function (event) {
        if (!toolsRestored) { event.preventDefault(); }
    }, true);
    window.solnetiaPreviewRestoreTools = function () { toolsRestored = true; };
})();
