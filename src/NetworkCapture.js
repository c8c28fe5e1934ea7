// The exchanges are read through the DevTools protocol on the application side (NetworkCapture),
// so the page side hooks nothing and posts nothing; running this on every document changes nothing.
undefined;
