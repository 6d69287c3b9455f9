// Shared by the form pages: builds the greeting shown on the home page.
function greeting(text) {
    return text + ' to ' + navigator.appName;
}
