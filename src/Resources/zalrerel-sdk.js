// Zalrerel bot SDK. VoxBotEngine bunu her botun motorunda, bot dosyasından önce ve aynı
// genel kapsamda çalıştırır. Ana makineye yalnız __h_* işlevleriyle ulaşır (IBotHost).

var module = { exports: {} };
var exports = module.exports;

var __bot = null;

function __text(args) {
    return Array.prototype.map.call(args, function (a) {
        if (typeof a === 'string') return a;
        if (a instanceof Error) return a.stack ? String(a) + '\n' + a.stack.trim() : String(a);
        try {
            var j = JSON.stringify(a);
            return j === undefined ? String(a) : j;
        } catch (e) {
            return String(a);
        }
    }).join(' ');
}

var console = {
    log: function () { __h_log('log', __text(arguments)); },
    info: function () { __h_log('info', __text(arguments)); },
    warn: function () { __h_log('warn', __text(arguments)); },
    error: function () { __h_log('error', __text(arguments)); },
    trace: function () { __h_log('trace', __text(arguments)); }
};

// Bir işleyici Promise döndürürse reddi hata olarak loglanır.
function __settle(result, where) {
    if (result && typeof result.then === 'function') {
        result.then(undefined, function (e) { __h_log('error', where + ': ' + __text([e])); });
    }
    return result;
}

// ---------------- zamanlayıcılar ----------------

var __timers = {};

function __addTimer(fn, ms, repeat, args) {
    if (typeof fn !== 'function') throw new TypeError('Zamanlayıcı için bir işlev verilmeli.');
    ms = Number(ms);
    var id = __h_setTimer(ms > 0 ? ms : 0, repeat);
    __timers[id] = { fn: fn, repeat: repeat, args: args };
    return id;
}

function __clearTimer(id) {
    if (id == null || !__timers[id]) return;
    delete __timers[id];
    __h_clearTimer(id);
}

function setTimeout(fn, ms) { return __addTimer(fn, ms, false, Array.prototype.slice.call(arguments, 2)); }
function setInterval(fn, ms) { return __addTimer(fn, ms, true, Array.prototype.slice.call(arguments, 2)); }
function clearTimeout(id) { __clearTimer(id); }
function clearInterval(id) { __clearTimer(id); }

// ---------------- fetch ----------------

var __fetchSeq = 0;
var __fetches = {};

// Her zaman çözülür, asla reddedilmez: ağ hataları { ok: false, error } olarak gelir.
function fetch(url, options) {
    return new Promise(function (resolve) {
        var id = ++__fetchSeq;
        __fetches[id] = resolve;
        __h_fetch(id, String(url), JSON.stringify(options || {}));
    });
}

// ---------------- kalıcı durum ----------------

function __stateFile(file) { return file == null || file === '' ? 'general' : String(file); }

var state = {
    get: function (key, file) {
        var json = __h_stateGet(__stateFile(file), String(key));
        return json == null ? undefined : JSON.parse(json);
    },
    set: function (key, value, file, persist) {
        var json = value === undefined ? undefined : JSON.stringify(value);
        __h_stateSet(__stateFile(file), String(key), json === undefined ? null : json, !!persist);
    },
    remove: function (key, file) { __h_stateSet(__stateFile(file), String(key), null, false); },
    keys: function (file) { return JSON.parse(__h_stateKeys(__stateFile(file))); },
    clear: function (file) { __h_stateDelete(__stateFile(file)); },
    save: function () { __h_stateSave(); }
};

// ---------------- bot sınıfı ----------------

class VoxBot {
    constructor(info) {
        info = info || {};
        this.name = info.name || '';
        this.version = info.version || '0.0.0';
        this.description = info.description || '';
        this.__commands = {};
    }

    command(name, options, handler) {
        if (typeof options === 'function') { handler = options; options = {}; }
        options = options || {};
        if (typeof name !== 'string' || !/^\S+$/.test(name)) throw new TypeError('Komut adı boşluksuz bir metin olmalı.');
        if (typeof handler !== 'function') throw new TypeError("'" + name + "' komutu için bir işlev verilmeli.");
        this.__commands[name.toLowerCase()] = {
            name: name,
            usage: options.usage || '',
            description: options.description || '',
            ownerOnly: !!options.ownerOnly,
            cooldown: Number(options.cooldown) > 0 ? Number(options.cooldown) : 0,
            handler: handler,
            lastUse: {}
        };
        return this;
    }

    send(action, data) {
        return __h_send(String(action), JSON.stringify(data === undefined ? {} : data));
    }

    sendMessage(roomId, text) {
        return this.send('msg_send', { room_id: roomId, text: String(text) });
    }

    get meta() { return JSON.parse(__h_meta()); }
}

// v1 botu: düz nesne. İşleyicileri nesnenin kendisiyle çağrılır; send/sendMessage/meta eklenir.
function __wrapLegacy(obj) {
    var bot = new VoxBot({ name: obj.name, version: obj.version, description: obj.description });
    ['onConnected', 'onDisconnected', 'onMessage', 'onCommand', 'onEvent', 'onStop'].forEach(function (h) {
        if (typeof obj[h] === 'function') bot[h] = function () { return obj[h].apply(obj, arguments); };
    });
    if (typeof obj.send !== 'function') obj.send = function (action, data) { return bot.send(action, data); };
    if (typeof obj.sendMessage !== 'function') obj.sendMessage = function (roomId, text) { return bot.sendMessage(roomId, text); };
    if (!('meta' in obj)) Object.defineProperty(obj, 'meta', { get: function () { return bot.meta; } });
    return bot;
}

function __zalrerel_attach() {
    var exported = module.exports;
    var legacy = false;
    var token, apiKey;
    if (typeof exported === 'function') {
        __bot = new exported();
        if (!(__bot instanceof VoxBot)) {
            __bot = null;
            throw new Error("Dışa aktarılan sınıf VoxBot'tan türemeli (class Bot extends VoxBot).");
        }
    } else if (exported !== null && typeof exported === 'object' && !Array.isArray(exported) && Object.keys(exported).length > 0) {
        legacy = true;
        token = exported.bot_token;
        apiKey = exported.api_key;
        __bot = __wrapLegacy(exported);
    } else {
        throw new Error('module.exports bir bot sınıfı (class Bot extends VoxBot) ya da bot nesnesi olmalı.');
    }
    return JSON.stringify({
        name: String(__bot.name || ''),
        version: String(__bot.version || '0.0.0'),
        description: String(__bot.description || ''),
        bot_token: token == null ? null : String(token),
        api_key: apiKey == null ? null : String(apiKey),
        commands: Object.keys(__bot.__commands).length,
        legacy: legacy
    });
}

function __zalrerel_commands() {
    if (!__bot) return '[]';
    return JSON.stringify(Object.keys(__bot.__commands).map(function (k) {
        var c = __bot.__commands[k];
        return { name: c.name, usage: c.usage, description: c.description, ownerOnly: c.ownerOnly, cooldown: c.cooldown };
    }));
}

function __call(handler) {
    if (!__bot || typeof __bot[handler] !== 'function') return;
    return __settle(__bot[handler].apply(__bot, Array.prototype.slice.call(arguments, 1)), handler);
}

function __runCommand(name, args, msg) {
    var cmd = __bot.__commands[name.toLowerCase()];
    if (!cmd) return __call('onCommand', name, args, msg);
    var meta = __bot.meta;
    if (cmd.ownerOnly && (meta.owners || []).indexOf(msg.nickname) < 0) {
        msg.reply('Bu komutu yalnız bot sahipleri kullanabilir.');
        return;
    }
    if (cmd.cooldown > 0) {
        var now = Date.now();
        var last = cmd.lastUse[msg.user_key];
        if (last !== undefined && now - last < cmd.cooldown * 1000) {
            msg.reply('Bu komutu tekrar kullanmak için ' + Math.ceil((cmd.cooldown * 1000 - (now - last)) / 1000) + ' sn bekleyin.');
            return;
        }
        cmd.lastUse[msg.user_key] = now;
    }
    return __settle(cmd.handler.call(__bot, msg, args), "'" + cmd.name + "' komutu");
}

function __route(frame) {
    var packet;
    try {
        packet = JSON.parse(frame);
    } catch (e) {
        __h_log('warn', 'Çözülemeyen sunucu mesajı atlandı.');
        return;
    }
    if (!packet || typeof packet.action !== 'string') return;
    var data = packet.data;
    if (packet.action !== 'msg_new' || !data) return __call('onEvent', packet.action, data);

    var meta = __bot.meta;
    if (data.user_key === meta.userKey) return;  // botun kendi mesajı
    var msg = Object.assign({}, data);
    msg.reply = function (text) { return __bot.sendMessage(data.room_id, text); };
    __call('onMessage', msg);

    var m = /^\/([^\s:]+):(\S+)(?:\s+([\s\S]*))?$/.exec(String(data.text || '').trim());
    if (m && m[1].toLowerCase() === String(meta.botName).toLowerCase()) {
        var args = m[3] ? m[3].split(/\s+/).filter(function (a) { return a.length > 0; }) : [];
        __runCommand(m[2], args, msg);
    }
}

function __zalrerel_dispatch(kind, payload) {
    switch (kind) {
        case 'connected':
            return void __call('onConnected');
        case 'disconnected':
            return void __call('onDisconnected', JSON.parse(payload).reason);
        case 'ws':
            if (__bot) __route(payload);
            return;
        case 'fetch': {
            var reply = JSON.parse(payload);
            var resolve = __fetches[reply.requestId];
            if (!resolve) return;
            delete __fetches[reply.requestId];
            resolve(JSON.parse(reply.payload));
            return;
        }
        case 'timer': {
            var id = Number(payload);
            var timer = __timers[id];
            if (!timer) return;
            if (!timer.repeat) delete __timers[id];
            __settle(timer.fn.apply(null, timer.args), 'zamanlayıcı');
            return;
        }
        case 'stop':
            return void __call('onStop');
    }
}
