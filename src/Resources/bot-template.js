/// <reference path="./voxbot.d.ts" />
// __BOT_NAME__: Zalrerel botu. Bağlantı bilgileri __BOT_NAME__.json dosyasındadır.
// Sohbette komut: /__BOT_NAME__:ping

class __CLASS_NAME__ extends VoxBot {
    constructor() {
        super({ name: '__BOT_NAME__', version: '1.0.0', description: 'Yeni bir Zalrerel botu.' });

        this.command('ping', { description: 'Pong ile yanıt verir.', usage: '[metin]', cooldown: 3 }, (msg, args) => {
            const count = (state.get('pings') || 0) + 1;
            state.set('pings', count);
            msg.reply(args.length > 0 ? 'pong: ' + args.join(' ') : 'pong (' + count + ')');
        });
    }

    onConnected() {
        console.info('Bağlandı: ' + this.meta.nickname);
    }

    onDisconnected(reason) {
        console.warn('Bağlantı koptu: ' + reason);
    }

    onMessage(msg) {
        // Her sohbet mesajı buraya gelir (botun kendi mesajları hariç).
    }

    onStop() {
        state.save();
    }
}

module.exports = __CLASS_NAME__;
