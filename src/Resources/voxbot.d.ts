// Zalrerel bot SDK'sının genel tanımları (editör otomatik tamamlaması için).

interface ChatMessage {
    msg_id: string;
    room_id: string;
    user_key: string;
    nickname: string;
    text: string;
    /** Aynı odaya msg_send ile yanıt verir. */
    reply(text: string): boolean;
    [key: string]: any;
}

interface BotMeta {
    botName: string;
    userKey: string;
    nickname: string;
    ownerUserKey: string;
    owners: string[];
    sessionId: number;
    version: string;
}

interface CommandOptions {
    description?: string;
    usage?: string;
    /** Yalnız bot sahipleri (owners) çalıştırabilir. */
    ownerOnly?: boolean;
    /** Kullanıcı başına bekleme süresi (saniye). */
    cooldown?: number;
}

interface FetchOptions {
    method?: string;
    headers?: { [name: string]: string };
    body?: any;
    auth?: { username?: string; password?: string };
}

interface FetchResponse {
    ok: boolean;
    status: number;
    statusText: string | null;
    headers: { [name: string]: string };
    text: string;
    data: any;
    error: string | null;
}

declare class VoxBot {
    constructor(info?: { name?: string; version?: string; description?: string });
    name: string;
    version: string;
    description: string;
    command(name: string, options: CommandOptions, handler: (msg: ChatMessage, args: string[]) => any): this;
    command(name: string, handler: (msg: ChatMessage, args: string[]) => any): this;
    send(action: string, data?: any): boolean;
    sendMessage(roomId: string, text: string): boolean;
    readonly meta: BotMeta;
    onConnected?(): any;
    onDisconnected?(reason: string): any;
    onMessage?(msg: ChatMessage): any;
    onCommand?(name: string, args: string[], msg: ChatMessage): any;
    onEvent?(action: string, data: any): any;
    onStop?(): any;
}

declare var module: { exports: any };
declare var exports: any;

declare var console: {
    log(...args: any[]): void;
    info(...args: any[]): void;
    warn(...args: any[]): void;
    error(...args: any[]): void;
    trace(...args: any[]): void;
};

declare function setTimeout(fn: (...args: any[]) => any, ms?: number, ...args: any[]): number;
declare function setInterval(fn: (...args: any[]) => any, ms?: number, ...args: any[]): number;
declare function clearTimeout(id: number): void;
declare function clearInterval(id: number): void;

/** Hiç reddedilmez: ağ hatası { ok: false, error } olarak döner. */
declare function fetch(url: string, options?: FetchOptions): Promise<FetchResponse>;

declare var state: {
    get<T = any>(key: string, file?: string): T | undefined;
    set(key: string, value: any, file?: string, persist?: boolean): void;
    remove(key: string, file?: string): void;
    keys(file?: string): string[];
    /** O dosyayı tümüyle siler. */
    clear(file?: string): void;
    save(): void;
};
