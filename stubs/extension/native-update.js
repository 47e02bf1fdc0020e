// Stand-in for the extension's native messaging client: sends one request to the updater helper.
function nativeUpdate(action, version, binding) {
  return chrome.runtime.sendNativeMessage('com.chatscope.updater_' + chrome.runtime.id, {action, version, binding});
}
