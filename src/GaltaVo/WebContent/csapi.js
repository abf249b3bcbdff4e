// Page-side client of the CryptoSocket protocol that GaltaVo serves on
// ws://127.0.0.1:6126/tumarcsp (wss://127.0.0.1:6127/tumarcsp from an https page).
// csapi.call("Sign", {...}) sends {"Function":"Sign","Param":{...}} and resolves with the JSON reply.
(function (global) {
    "use strict";
    var url = global.location && global.location.protocol === "https:" ?
        "wss://127.0.0.1:6127/tumarcsp" : "ws://127.0.0.1:6126/tumarcsp";
    var opening = null;
    var nextId = 1;
    var pending = [];

    function open() {
        if (opening) {
            return opening;
        }
        opening = new Promise(function (resolve, reject) {
            var socket = new WebSocket(url);
            socket.onopen = function () { resolve(socket); };
            socket.onerror = function () { reject(new Error("CryptoSocket is not available: " + url)); };
            socket.onclose = function () {
                opening = null;
                pending.splice(0).forEach(function (call) { call.reject(new Error("CryptoSocket closed")); });
            };
            socket.onmessage = function (event) {
                var reply = JSON.parse(event.data);
                // A reply carries the request's id; one without it answers the oldest request.
                var index = pending.findIndex(function (call) { return call.id === reply.id; });
                var call = pending.splice(index < 0 ? 0 : index, 1)[0];
                if (call) {
                    call.resolve(reply);
                }
            };
        });
        return opening;
    }

    global.csapi = {
        call: function (functionName, param) {
            param = param || {};
            if (param.id === undefined) {
                param.id = String(nextId++);
            }
            return open().then(function (socket) {
                return new Promise(function (resolve, reject) {
                    pending.push({ id: param.id, resolve: resolve, reject: reject });
                    socket.send(JSON.stringify({ Function: functionName, Param: param }));
                });
            });
        }
    };
})(this);
