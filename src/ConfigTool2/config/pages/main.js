// Calls the desktop's page methods and shows what it answers.
// The websocket host reads the port from config.ini (WebSocketPort).
var WEBSOCKET_URL = "ws://127.0.0.1:8011";
var socket = null;

function log(text) {
    var log = document.getElementById("log");
    log.appendChild(document.createTextNode(text + "\n"));
}

function hasExternal() {
    try {
        return window.external && "SendData" in window.external;
    } catch (e) {
        return false;
    }
}

// Calls a page method with a data string and the names of its success and error functions.
function desktop(method, data, successMethod, errorMethod) {
    if (hasExternal()) {
        window.external[method](data, successMethod, errorMethod);
    } else if (socket && socket.readyState == 1) {
        socket.send(JSON.stringify({method: method, data: data, successMethod: successMethod, errorMethod: errorMethod}));
    } else {
        log("Not connected");
    }
}

function callMethod() {
    desktop(document.getElementById("method").value, document.getElementById("data").value,
        document.getElementById("success").value, "onError");
}

// Messages back are "name:data" or {"method":name,"data":...}.
function received(message) {
    var name, data;
    if (message.charAt(0) == "{") {
        var obj = JSON.parse(message);
        name = obj.method;
        data = obj.data;
    } else {
        name = message.substring(0, message.indexOf(":"));
        data = message.substring(message.indexOf(":") + 1);
    }
    if (typeof window[name] == "function") {
        window[name](data);
    } else {
        log(name + ": " + data);
    }
}

function onSuccess(data) { log("OK: " + data); }
function onError(data) { log("Error: " + data); }
function dataReceived(data) { log("dataReceived: " + data); }
function newLineReceived(line) { log("newLineReceived: " + line); }
function ShowException(text) { log("Exception: " + text); }
function closeWindow(reason) {
    log("closeWindow: " + reason);
    window.close();
}

if (!hasExternal() && window.WebSocket) {
    socket = new WebSocket(WEBSOCKET_URL);
    socket.onopen = function () { log("Connected to " + WEBSOCKET_URL); };
    socket.onmessage = function (e) { received(e.data); };
    socket.onclose = function () { log("Disconnected"); };
}
