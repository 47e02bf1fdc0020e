// Stand-in for the extension's popup script.
document.getElementById('update').onclick = () => nativeUpdate('probe');
