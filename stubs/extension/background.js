// Stand-in for the extension's background script: only the guard that the package checks look for.
function sendToCustomer() {
  return {skipped:true,reason:'DRAFT_TEST_NO_CUSTOMER_SEND'};
}
