// Shows what the page's scripts learn of the device, and counts three ticks of a timer.
context.GetElementById('agent').Text = navigator.userAgent;
context.GetElementById('online').Text = navigator.onLine ? 'online' : 'offline';
log('device page opened on ' + navigator.platform);
var ticks = 0;
var timer = util.setInterval(function () {
    ticks++;
    context.GetElementById('ticks').Text = String(ticks);
    if (ticks == 3) {
        util.clearInterval(timer);
        log('timer stopped after ' + ticks + ' ticks');
    }
}, 20);
navigator.geolocation.getCurrentPosition(function (position) {
    context.GetElementById('location').Text = position.coords.latitude + ',' + position.coords.longitude;
}, function (error) {
    context.GetElementById('location').Text = 'no location (' + error.code + ')';
});
