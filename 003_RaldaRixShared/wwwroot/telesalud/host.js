// La videollamada del profesional en el navegador: la señalización por el hub /hubs/telesalud del
// servidor (cliente SignalR de signalr.min.js, al lado de este archivo), el audio y el video por
// WebRTC, y el chat, los archivos, los documentos y el consentimiento por el canal de datos.
// CallDock llama a las funciones exportadas y recibe lo que pasa en sus métodos [JSInvokable]:
// OnCallEvent(tipo, json), OnConsentAccept(texto), OnChatMessage(texto), OnFileReceived(meta, base64)
// y OnStageView(zoom, pantallaCompleta, sePuede).
//
// El anfitrión es siempre quien ofrece: abre la conexión con un transceptor de audio y uno de video
// (los dos de ida y vuelta) y el canal de datos; el paciente responde y pone su cámara en esos
// transceptores solo después de aceptar el consentimiento, sin renegociar.

const CHUNK = 16 * 1024;
const HIGH_WATER = 1024 * 1024;
const MAX_FILE = 10 * 1024 * 1024;

let dotnet = null;     // la referencia a CallDock
let opts = null;       // hubUrl, roomId, hostKey, subject, keepConsentInBrowser y los ids de los elementos
let hub = null;
let room = null;       // { roomId, hostKey, subject, ice }
let pc = null;
let peerId = "";       // cada conexión nueva con el paciente lleva su id: el paciente la empieza de cero
let dc = null;
let camera = null;     // la cámara y el micrófono del profesional
let screen = null;     // la pantalla compartida, si la hay
let remote = null;     // lo que llega del paciente
let offer = null;      // el texto de consentimiento que se comparte
let consented = false;
let audioOnly = false;
let incoming = null;   // el archivo que va llegando
let signals = Promise.resolve();
let qualityTimer = 0;
let lastStats = null;
let zoom = 100;
let ended = true;

// ------------------------------------------------------------------ avisos a CallDock

function emit(type, value) {
    if (!dotnet) return;
    dotnet.invokeMethodAsync("OnCallEvent", type, value === undefined ? "" : JSON.stringify(value))
        .catch(() => { });
}

// ------------------------------------------------------------------ el hub

function loadSignalR() {
    if (window.signalR) return Promise.resolve(window.signalR);
    return new Promise((resolve, reject) => {
        const s = document.createElement("script");
        s.src = new URL("./signalr.min.js", import.meta.url).href;
        s.onload = () => resolve(window.signalR);
        s.onerror = () => reject(new Error("No se pudo cargar el cliente SignalR."));
        document.head.appendChild(s);
    });
}

async function connect(hubUrl) {
    const signalR = await loadSignalR();
    // Solo WebSocket: el hub está en otro origen que la app y así no hace falta CORS.
    const connection = new signalR.HubConnectionBuilder()
        .withUrl(hubUrl, { skipNegotiation: true, transport: signalR.HttpTransportType.WebSockets })
        .withAutomaticReconnect()
        .configureLogging(signalR.LogLevel.Warning)
        .build();
    await connection.start();
    return connection;
}

function wireHub(connection) {
    connection.on("PeerJoined", () => {
        emit("peer-joined");
        newPeer().catch(() => emit("connection", "failed"));
    });
    connection.on("PeerLeft", () => {
        emit("peer-left");
        closePeer();
    });
    connection.on("Signal", text => {
        signals = signals.then(() => onSignal(JSON.parse(text))).catch(() => { });
    });
    connection.on("CallLimit", iso => emit("call-limit", iso));
    connection.on("RoomClosed", reason => {
        if (reason === "limit") emit("join-failed", "limit");
        else emit("room-closed", reason);
        stopAll();
    });
    connection.onreconnecting(() => emit("signaling", "reconnecting"));
    connection.onreconnected(async () => {
        // Otra conexión, otro id: se vuelve a entrar a la misma sala.
        const r = await connection.invoke("Start", room.roomId, room.hostKey, room.subject).catch(() => null);
        if (!r || !r.ok) { emit("room-closed", r?.error === "not-found" ? "expired" : "closed"); stopAll(); return; }
        emit("signaling", "connected");
        if (r.peerPresent && (!pc || pc.connectionState !== "connected")) await newPeer();
    });
    connection.onclose(() => { if (!ended && connection === hub) emit("signaling", "reconnecting"); });
}

function send(message) {
    if (!hub || !room) return Promise.resolve(false);
    return hub.invoke("Signal", room.roomId, JSON.stringify(message)).catch(() => false);
}

// ------------------------------------------------------------------ iniciar

export async function start(self, options) {
    stopAll();
    dotnet = self;
    opts = options;
    ended = false;
    consented = false;
    audioOnly = false;
    try {
        hub = await connect(opts.hubUrl);
    } catch {
        hub = null;
        return { ok: false, error: "offline" };
    }
    wireHub(hub);
    let reply;
    try {
        reply = await hub.invoke("Start", opts.roomId || null, opts.hostKey || null, opts.subject || null);
    } catch {
        reply = { ok: false, error: "offline" };
    }
    if (!reply.ok) {
        stopAll();
        return reply;
    }
    room = { roomId: reply.roomId, hostKey: reply.hostKey, subject: opts.subject, ice: reply.ice };
    await openCamera();
    if (reply.peerPresent) await newPeer();
    return reply;
}

export async function quota(self, options) {
    try {
        const connection = hub && hub.state === "Connected" ? hub : await connect(options.hubUrl);
        const q = await connection.invoke("Quota", options.subject || "");
        if (connection !== hub) await connection.stop();
        return { ok: !!q, quota: q };
    } catch {
        return { ok: false, quota: null };
    }
}

async function openCamera() {
    try {
        camera = await navigator.mediaDevices.getUserMedia({ audio: true, video: true });
    } catch {
        try {
            camera = await navigator.mediaDevices.getUserMedia({ audio: true });
            audioOnly = true;
            emit("media-warning");
        } catch {
            camera = null;
            emit("media-error");
            return;
        }
    }
    emit("local-media");
    reattach();
}

// ------------------------------------------------------------------ la conexión con el paciente

async function newPeer() {
    closePeer();
    if (!room) return;
    pc = new RTCPeerConnection({ iceServers: room.ice?.iceServers ?? [] });
    peerId = Math.random().toString(36).slice(2);
    const peer = pc;
    const local = screen ?? camera;
    for (const kind of ["audio", "video"]) {
        const track = (kind === "video" ? local : camera)?.getTracks().find(t => t.kind === kind);
        pc.addTransceiver(track ?? kind, { direction: "sendrecv", streams: camera ? [camera] : [] });
    }
    pc.onicecandidate = e => { if (e.candidate && peer === pc) send({ t: "ice", candidate: e.candidate }); };
    pc.ontrack = e => {
        // Las pistas del paciente llegan sin su stream (replaceTrack): se juntan en uno.
        remote = e.streams[0] ?? remote ?? new MediaStream();
        if (!e.streams[0]) remote.addTrack(e.track);
        reattach();
        emit("remote-media");
    };
    pc.onconnectionstatechange = () => { if (peer === pc) emit("connection", pc.connectionState); };
    wireChannel(pc.createDataChannel("raldarix"));
    qualityTimer = setInterval(measure, 3000);
    await negotiate();
}

async function negotiate(iceRestart = false) {
    if (!pc) return;
    const description = await pc.createOffer({ iceRestart });
    await pc.setLocalDescription(description);
    await send({ t: "offer", peer: peerId, sdp: pc.localDescription });
}

async function onSignal(m) {
    if (!pc) return;
    if (m.t === "answer") await pc.setRemoteDescription(m.sdp);
    else if (m.t === "ice" && m.candidate) await pc.addIceCandidate(m.candidate);
    else if (m.t === "restart") await restartIce();
}

function closePeer() {
    clearInterval(qualityTimer);
    lastStats = null;
    if (dc) { dc.onclose = null; dc.close(); }
    if (pc) pc.close();
    if (dc) emit("channel-closed");
    dc = null;
    pc = null;
    remote = null;
    incoming = null;
}

function stopAll() {
    ended = true;
    closePeer();
    for (const s of [camera, screen]) s?.getTracks().forEach(t => t.stop());
    camera = null;
    screen = null;
    room = null;
    if (hub) hub.stop().catch(() => { });
    hub = null;
}

// ------------------------------------------------------------------ el canal de datos

function wireChannel(channel) {
    dc = channel;
    dc.binaryType = "arraybuffer";
    dc.onopen = () => {
        emit("channel-open");
        if (offer) dcSend({ t: "consent-offer", offer });
        if (consented) dcSend({ t: "consent-verdict", ok: true, resumed: true });
        sendMedia();
    };
    dc.onclose = () => emit("channel-closed");
    dc.onmessage = e => {
        if (typeof e.data === "string") onMessage(JSON.parse(e.data));
        else onChunk(e.data);
    };
}

function dcSend(message) {
    if (!dc || dc.readyState !== "open") return false;
    dc.send(JSON.stringify(message));
    return true;
}

async function onMessage(m) {
    switch (m.t) {
        case "chat":
            dotnet?.invokeMethodAsync("OnChatMessage", String(m.text ?? "")).catch(() => { });
            break;
        case "media":
            emit("peer-media", { audioOnly: !!m.audioOnly, screen: !!m.screen, mic: m.mic ?? null, cam: m.cam ?? null, err: m.err ?? "" });
            break;
        case "consent-accept":
            await onConsent(m);
            break;
        case "consent-decline":
            emit("consent-decline");
            break;
        case "file":
            if (m.size > MAX_FILE) { incoming = null; emit("file-error", "too-big"); break; }
            incoming = { meta: { name: m.name, mime: m.mime, size: m.size, note: m.note ?? null }, parts: [], got: 0 };
            break;
        case "file-end": {
            if (!incoming) break;
            if (incoming.got !== incoming.meta.size) { incoming = null; emit("file-error", "incomplete"); break; }
            const done = incoming;
            incoming = null;
            emit("file-progress", { got: done.got, size: done.meta.size, direction: "in" });
            dotnet?.invokeMethodAsync("OnFileReceived", done.meta, base64(done.parts)).catch(() => { });
            break;
        }
        case "bye":
            emit("peer-bye");
            break;
    }
}

function onChunk(buffer) {
    if (!incoming) return;
    incoming.parts.push(new Uint8Array(buffer));
    incoming.got += buffer.byteLength;
    if (incoming.got > MAX_FILE) { incoming = null; emit("file-error", "too-big"); return; }
    emit("file-progress", { got: incoming.got, size: incoming.meta.size, direction: "in" });
}

function base64(parts) {
    let text = "";
    for (const p of parts)
        for (let i = 0; i < p.length; i += 0x8000) text += String.fromCharCode.apply(null, p.subarray(i, i + 0x8000));
    return btoa(text);
}

/** Manda bytes por el canal, en trozos, esperando si se llena el búfer. */
async function sendBytes(bytes, header) {
    if (!dc || dc.readyState !== "open") return { ok: false, error: "channel" };
    const channel = dc;
    const started = performance.now();
    channel.bufferedAmountLowThreshold = HIGH_WATER / 4;
    channel.send(JSON.stringify({ ...header, t: "file", size: bytes.length }));
    for (let at = 0; at < bytes.length; at += CHUNK) {
        if (channel.bufferedAmount > HIGH_WATER)
            await new Promise(resolve => channel.addEventListener("bufferedamountlow", resolve, { once: true }));
        if (channel.readyState !== "open") return { ok: false, error: "channel" };
        channel.send(bytes.subarray(at, at + CHUNK));
        emit("file-progress", { got: Math.min(at + CHUNK, bytes.length), size: bytes.length, direction: "out" });
    }
    channel.send(JSON.stringify({ t: "file-end" }));
    return { ok: true, ms: Math.round(performance.now() - started) };
}

// ------------------------------------------------------------------ el consentimiento

export function setConsentOffer(value) {
    offer = value;
    dcSend({ t: "consent-offer", offer });
}

async function onConsent(wire) {
    const raw = JSON.stringify(wire);
    let verdict;
    if (opts?.keepConsentInBrowser) {
        // Este equipo no guarda archivos: el comprobante queda en este navegador.
        const same = offer && wire.version === offer.version && String(wire.sha256).toLowerCase() === offer.sha256.toLowerCase();
        const items = Array.isArray(wire.items) && wire.items.length === 4 ? wire.items : null;
        if (!same) verdict = { ok: false, reason: "El texto aceptado no es el que se envió." };
        else if (!items || !items[0] || !items[1]) verdict = { ok: false, reason: "El paciente no marcó las dos casillas necesarias." };
        else {
            const resumed = consented;
            try { localStorage.setItem("raldarix-consentimiento-" + room?.roomId, raw); } catch { }
            const host = document.getElementById(opts.consentHostId);
            if (host) host.textContent = `Consentimiento aceptado por ${wire.name} · ${wire.docType} ${wire.docNumber} (guardado en este navegador).`;
            emit("consent-browser", { documents: !!items[2], resumed });
            verdict = { ok: true, reason: null };
        }
    } else {
        try { verdict = await dotnet.invokeMethodAsync("OnConsentAccept", raw); }
        catch { verdict = { ok: false, reason: "error" }; }
    }
    if (verdict.ok) consented = true;
    dcSend({ t: "consent-verdict", ok: !!verdict.ok, reason: verdict.reason ?? null });
}

// ------------------------------------------------------------------ chat, archivos y documentos

export function sendChat(text) {
    return dcSend({ t: "chat", text });
}

export function sendFile(bytes, meta) {
    return sendBytes(bytes, { kind: "file", name: meta.name, mime: meta.mime, note: meta.note ?? null });
}

export function sendDocument(pdf, meta) {
    return sendBytes(pdf, {
        kind: "document", name: meta.name, mime: "application/pdf",
        note: meta.title, docKind: meta.kind, verifyUrl: meta.verifyUrl ?? null, signed: !!meta.signed,
    });
}

export function requestFile(note) {
    return dcSend({ t: "file-request", note: note ?? null });
}

// ------------------------------------------------------------------ los controles

function sender(kind) {
    return pc?.getTransceivers().find(t => t.receiver.track?.kind === kind)?.sender ?? null;
}

function sendMedia() {
    const mic = camera?.getAudioTracks()[0];
    const cam = camera?.getVideoTracks()[0];
    dcSend({ t: "media", audioOnly, screen: !!screen, mic: mic ? mic.enabled : null, cam: cam ? cam.enabled : null });
}

export function toggleMic() {
    const track = camera?.getAudioTracks()[0];
    if (!track) return false;
    track.enabled = !track.enabled;
    sendMedia();
    return track.enabled;
}

export function toggleCam() {
    const track = camera?.getVideoTracks()[0];
    if (!track) return false;
    track.enabled = !track.enabled;
    sendMedia();
    return track.enabled;
}

export async function setAudioOnly(on) {
    if (on) {
        camera?.getVideoTracks().forEach(t => { t.stop(); camera.removeTrack(t); });
        if (!screen) await sender("video")?.replaceTrack(null);
        audioOnly = true;
    } else {
        try {
            const video = (await navigator.mediaDevices.getUserMedia({ video: true })).getVideoTracks()[0];
            if (!camera) camera = new MediaStream();
            camera.addTrack(video);
            if (!screen) await sender("video")?.replaceTrack(video);
            audioOnly = false;
        } catch {
            emit("media-warning");
        }
    }
    sendMedia();
    reattach();
    return audioOnly;
}

export async function toggleScreenShare() {
    if (screen) {
        screen.getTracks().forEach(t => t.stop());
        screen = null;
        await sender("video")?.replaceTrack(camera?.getVideoTracks()[0] ?? null);
        emit("screen-share", false);
        sendMedia();
        reattach();
        return false;
    }
    try {
        screen = await navigator.mediaDevices.getDisplayMedia({ video: true });
    } catch {
        return false;
    }
    const track = screen.getVideoTracks()[0];
    track.onended = () => { if (screen) toggleScreenShare(); };
    await sender("video")?.replaceTrack(track);
    emit("screen-share", true);
    sendMedia();
    reattach();
    return true;
}

export async function restartIce() {
    if (!pc) return;
    pc.restartIce();
    await negotiate(true);
}

export async function hangup(closeRoom) {
    dcSend({ t: "bye" });
    if (hub && room) await hub.invoke("Leave", room.roomId, closeRoom ? room.hostKey : null).catch(() => { });
    stopAll();
}

/** Suelta la cámara, la conexión y el hub sin cerrar la sala (la página se va). */
export function release() {
    stopAll();
    dotnet = null;
}

// ------------------------------------------------------------------ los videos

/** Vuelve a poner las imágenes en los elementos, que Blazor pudo haber renovado. */
export function reattach() {
    if (!opts) return;
    const local = document.getElementById(opts.localVideoId);
    const shown = screen ?? camera;
    if (local && local.srcObject !== shown) local.srcObject = shown;
    const far = document.getElementById(opts.remoteVideoId);
    if (far && far.srcObject !== remote) far.srcObject = remote;
    if (far) far.style.transform = zoom === 100 ? "" : `scale(${zoom / 100})`;
}

/** Un paso de zoom del video del paciente: -1 aleja, 0 vuelve a la imagen completa, 1 acerca. */
export function zoomStep(dir) {
    zoom = dir === 0 ? 100 : Math.min(400, Math.max(100, zoom + dir * 50));
    reattach();
    dotnet?.invokeMethodAsync("OnStageView", zoom, !!document.fullscreenElement, !!document.fullscreenEnabled)
        .catch(() => { });
    return zoom;
}

// ------------------------------------------------------------------ la calidad

async function measure() {
    if (!pc || pc.connectionState !== "connected") return;
    const stats = await pc.getStats();
    let pair = null, lost = 0, received = 0;
    stats.forEach(s => {
        if (s.type === "candidate-pair" && s.nominated && s.state === "succeeded") pair = s;
        if (s.type === "inbound-rtp") { lost += s.packetsLost ?? 0; received += s.packetsReceived ?? 0; }
    });
    if (!pair) return;
    const local = stats.get(pair.localCandidateId);
    const rtt = pair.currentRoundTripTime != null ? Math.round(pair.currentRoundTripTime * 1000) : null;
    let loss = null;
    if (lastStats) {
        const dl = lost - lastStats.lost, dr = received - lastStats.received;
        loss = dl + dr > 0 ? Math.max(0, (100 * dl) / (dl + dr)) : 0;
    }
    lastStats = { lost, received };
    const level = rtt == null ? "measuring"
        : rtt < 300 && (loss ?? 0) < 3 ? "good"
        : rtt < 800 && (loss ?? 0) < 10 ? "fair" : "poor";
    emit("quality", { level, rtt, loss, relay: local?.candidateType === "relay", low: false });
}
