// Stand-in for the product's own server (not in the first commit): the patient's side of the
// teleconsult. Enters the room of the link through the hub /hubs/telesalud, answers the doctor's
// WebRTC offer, shows the consent that comes by the data channel and, once it is accepted, puts the
// camera and the microphone in the call; chat, files and documents go by the same channel.
(() => {
    "use strict";
    const CHUNK = 16 * 1024;
    const MAX_FILE = 10 * 1024 * 1024;
    const roomId = location.pathname.split("/").filter(Boolean).pop();
    const $ = id => document.getElementById(id);

    let hub = null, ice = [], pc = null, peerId = "", dc = null, media = null, offer = null;
    let accepted = false, incoming = null, ended = false;
    let signals = Promise.resolve();

    function status(text, error) {
        $("estado").textContent = text;
        $("estado").classList.toggle("error", !!error);
    }

    const errors = {
        "not-found": "Esta sala ya no existe: venció o se cerró. Pídale a su profesional un enlace nuevo.",
        "full": "La sala ya tiene a otra persona conectada. Si es usted en otra ventana, ciérrela y vuelva a abrir el enlace.",
        "rate": "Demasiados intentos seguidos. Espere un minuto y vuelva a abrir el enlace.",
        "limit": "Su profesional llegó al límite de videollamadas de su plan. Comuníquese con su consultorio.",
    };
    const closings = {
        "closed": "Su profesional terminó la videollamada. Gracias.",
        "expired": "La sala venció.",
        "time": "Se acabó el tiempo de esta videollamada.",
        "replaced": "La sala se abrió en otra ventana.",
        "limit": errors.limit,
    };

    // ---------------------------------------------------------- el hub

    async function enter() {
        hub = new signalR.HubConnectionBuilder()
            .withUrl("/hubs/telesalud")
            .withAutomaticReconnect()
            .configureLogging(signalR.LogLevel.Warning)
            .build();
        hub.on("PeerJoined", () => { if (!pc) status("Su profesional está conectado. Conectando…"); });
        hub.on("PeerLeft", () => { if (!ended) status("Su profesional se desconectó. Espere, puede volver a entrar.", true); closePeer(); });
        hub.on("Signal", text => { signals = signals.then(() => onSignal(JSON.parse(text))).catch(() => { }); });
        hub.on("RoomClosed", reason => finish(closings[reason] ?? closings.closed));
        hub.on("CallLimit", () => { });
        hub.onreconnecting(() => status("Se perdió la conexión con el servidor: reconectando…", true));
        hub.onreconnected(() => join());
        try {
            await hub.start();
        } catch {
            status("No se pudo conectar con el servidor de la videollamada. Revise su internet y vuelva a abrir el enlace.", true);
            return;
        }
        await join();
    }

    async function join() {
        const reply = await hub.invoke("Join", roomId).catch(() => ({ ok: false, error: "offline" }));
        if (!reply.ok) {
            finish(errors[reply.error] ?? "No se pudo entrar a la sala. Vuelva a abrir el enlace.");
            return;
        }
        ice = reply.ice?.iceServers ?? [];
        if (!pc) status(reply.peerPresent ? "Su profesional está conectado. Conectando…" : "Esperando a su profesional. No cierre esta página.");
    }

    function signal(message) {
        return hub.invoke("Signal", roomId, JSON.stringify(message)).catch(() => false);
    }

    // ---------------------------------------------------------- WebRTC

    async function onSignal(m) {
        if (m.t === "offer") {
            // Otra conexión del profesional (volvió a entrar): se empieza de cero; la misma, se renegocia.
            if (!pc || m.peer !== peerId) newPeer();
            peerId = m.peer;
            await pc.setRemoteDescription(m.sdp);
            // Ida y vuelta en los dos: la cámara entra después, con replaceTrack, sin renegociar.
            for (const t of pc.getTransceivers()) {
                t.direction = "sendrecv";
                const track = media?.getTracks().find(k => k.kind === t.receiver.track.kind);
                if (track) await t.sender.replaceTrack(track);
            }
            await pc.setLocalDescription(await pc.createAnswer());
            await signal({ t: "answer", sdp: pc.localDescription });
        } else if (m.t === "ice" && pc && m.candidate) {
            await pc.addIceCandidate(m.candidate);
        }
    }

    function newPeer() {
        closePeer();
        pc = new RTCPeerConnection({ iceServers: ice });
        const peer = pc;
        pc.onicecandidate = e => { if (e.candidate && peer === pc) signal({ t: "ice", candidate: e.candidate }); };
        pc.ontrack = e => { $("remoto").srcObject = e.streams[0] ?? new MediaStream([e.track]); };
        pc.onconnectionstatechange = () => {
            if (peer !== pc) return;
            if (pc.connectionState === "failed") { status("Se perdió la conexión: reconectando…", true); signal({ t: "restart" }); }
            else if (pc.connectionState === "connected" && accepted) status("En llamada");
        };
        pc.ondatachannel = e => wireChannel(e.channel);
    }

    function closePeer() {
        if (dc) dc.onclose = null;
        dc?.close();
        pc?.close();
        pc = null;
        dc = null;
        incoming = null;
    }

    // ---------------------------------------------------------- el canal de datos

    function wireChannel(channel) {
        dc = channel;
        dc.binaryType = "arraybuffer";
        dc.onopen = () => { if (!accepted) status("Conectado. Lea el consentimiento para empezar."); else sendMedia(); };
        dc.onmessage = e => typeof e.data === "string" ? onMessage(JSON.parse(e.data)) : onChunk(e.data);
    }

    function dcSend(message) {
        if (!dc || dc.readyState !== "open") return false;
        dc.send(JSON.stringify(message));
        return true;
    }

    function onMessage(m) {
        switch (m.t) {
            case "consent-offer": showConsent(m.offer); break;
            case "consent-verdict": onVerdict(m); break;
            case "chat": addChat(String(m.text ?? ""), false); break;
            case "file-request":
                $("pedido").hidden = false;
                $("pedido").textContent = "Su profesional le pide un archivo" + (m.note ? ": " + m.note : ".") + " Elíjalo abajo.";
                break;
            case "file":
                incoming = m.size > 0 && m.size <= MAX_FILE ? { meta: m, parts: [], got: 0 } : null;
                break;
            case "file-end":
                if (incoming && incoming.got === incoming.meta.size) addDocument(incoming.meta, new Blob(incoming.parts, { type: incoming.meta.mime }));
                incoming = null;
                break;
            case "bye": finish(closings.closed); break;
        }
    }

    function onChunk(buffer) {
        if (!incoming) return;
        incoming.parts.push(buffer);
        incoming.got += buffer.byteLength;
    }

    async function sendFile(file) {
        if (!dc || dc.readyState !== "open") { progress("No hay conexión con su profesional: el archivo no se envió."); return; }
        if (file.size === 0 || file.size > MAX_FILE) { progress("El archivo pesa más de 10 MB y no se envió."); return; }
        const bytes = new Uint8Array(await file.arrayBuffer());
        const channel = dc;
        channel.bufferedAmountLowThreshold = 256 * 1024;
        channel.send(JSON.stringify({ t: "file", name: file.name, mime: file.type || "application/octet-stream", size: bytes.length, note: null }));
        for (let at = 0; at < bytes.length; at += CHUNK) {
            if (channel.bufferedAmount > 1024 * 1024)
                await new Promise(resolve => channel.addEventListener("bufferedamountlow", resolve, { once: true }));
            if (channel.readyState !== "open") { progress("Se cortó la conexión: vuelva a enviar el archivo."); return; }
            channel.send(bytes.subarray(at, at + CHUNK));
            progress(`Enviando ${file.name}: ${Math.round(100 * Math.min(at + CHUNK, bytes.length) / bytes.length)} %`);
        }
        channel.send(JSON.stringify({ t: "file-end" }));
        progress(`Enviado: ${file.name}`);
        $("pedido").hidden = true;
    }

    function progress(text) {
        $("progreso").hidden = false;
        $("progreso").textContent = text;
    }

    // ---------------------------------------------------------- el consentimiento

    function showConsent(value) {
        offer = value;
        if (accepted) return;
        $("texto").textContent = offer.text;
        const boxes = $("casillas");
        boxes.replaceChildren(...offer.items.map((text, i) => {
            const label = document.createElement("label");
            const box = document.createElement("input");
            box.type = "checkbox";
            box.id = "casilla" + i;
            label.append(box, ` ${i + 1}. ${text}`);
            return label;
        }));
        $("consentimiento").hidden = false;
        status("Lea el consentimiento para empezar la videollamada.");
    }

    function accept() {
        const items = offer.items.map((_, i) => $("casilla" + i).checked);
        if (!items[0] || !items[1]) { reason("Marque las casillas 1 y 2 para poder atenderse por videollamada."); return; }
        // La imagen del profesional llegó antes del clic: sin él, el navegador no la deja empezar.
        $("remoto").play().catch(() => { });
        const sent = dcSend({
            t: "consent-accept", version: offer.version, sha256: offer.sha256, items,
            name: $("nombre").value.trim(), docType: $("tipo").value, docNumber: $("numero").value.trim(),
            at: new Date().toLocaleString("es-PE"),
        });
        if (!sent) reason("No hay conexión con su profesional. Espere un momento y vuelva a pulsar «Acepto».");
    }

    function reason(text) {
        $("motivo").hidden = false;
        $("motivo").textContent = text;
    }

    async function onVerdict(m) {
        if (!m.ok) { reason("No se pudo registrar su aceptación: " + (m.reason ?? "inténtelo de nuevo.")); return; }
        accepted = true;
        $("consentimiento").hidden = true;
        $("llamada").hidden = false;
        status("En llamada");
        await openCamera();
    }

    // ---------------------------------------------------------- cámara y micrófono

    async function openCamera() {
        let err = "";
        if (!media) {
            try { media = await navigator.mediaDevices.getUserMedia({ audio: true, video: true }); }
            catch {
                try { media = await navigator.mediaDevices.getUserMedia({ audio: true }); err = "no-camera"; }
                catch { err = "no-media"; }
            }
        }
        $("propio").srcObject = media;
        for (const t of pc?.getTransceivers() ?? []) {
            const track = media?.getTracks().find(k => k.kind === t.receiver.track.kind);
            if (track) await t.sender.replaceTrack(track);
        }
        if (err) status(err === "no-camera" ? "No se pudo usar su cámara: sigue solo con audio." : "No se pudo usar su cámara ni su micrófono. Revise los permisos del navegador.", true);
        sendMedia(err);
    }

    function sendMedia(err) {
        const mic = media?.getAudioTracks()[0], cam = media?.getVideoTracks()[0];
        dcSend({ t: "media", audioOnly: !cam, screen: false, mic: mic ? mic.enabled : null, cam: cam ? cam.enabled : null, err: err ?? "" });
    }

    function toggle(kind, button, on, off) {
        const track = media?.getTracks().find(t => t.kind === kind);
        if (!track) return;
        track.enabled = !track.enabled;
        button.textContent = track.enabled ? on : off;
        sendMedia();
    }

    // ---------------------------------------------------------- chat y documentos

    function addChat(text, mine) {
        const p = document.createElement("p");
        p.className = mine ? "mio" : "";
        p.textContent = (mine ? "Usted: " : "Profesional: ") + text;
        $("chat").append(p);
        $("chat").scrollTop = $("chat").scrollHeight;
    }

    function addDocument(meta, blob) {
        const li = document.createElement("li");
        const a = document.createElement("a");
        a.href = URL.createObjectURL(blob);
        a.download = meta.name;
        a.textContent = `${meta.note || "Archivo"}: ${meta.name}`;
        li.append(a);
        if (meta.verifyUrl) {
            const v = document.createElement("a");
            v.href = meta.verifyUrl;
            v.target = "_blank";
            v.rel = "noopener";
            v.textContent = "verificar";
            li.append(" · ", v);
        }
        $("documentos").append(li);
    }

    function finish(text) {
        ended = true;
        closePeer();
        media?.getTracks().forEach(t => t.stop());
        media = null;
        $("consentimiento").hidden = true;
        $("llamada").hidden = true;
        status(text, false);
        hub?.stop().catch(() => { });
    }

    // ---------------------------------------------------------- la página

    $("acepto").onclick = accept;
    $("noacepto").onclick = () => { dcSend({ t: "consent-decline" }); reason("No aceptó el consentimiento: la videollamada no empieza. Puede cambiar de opinión y pulsar «Acepto»."); };
    $("micro").onclick = e => toggle("audio", e.target, "Silenciar micrófono", "Activar micrófono");
    $("camara").onclick = e => toggle("video", e.target, "Apagar cámara", "Encender cámara");
    $("colgar").onclick = async () => {
        dcSend({ t: "bye" });
        await hub?.invoke("Leave", roomId, null).catch(() => { });
        finish("Usted salió de la videollamada.");
    };
    $("escribir").onsubmit = e => {
        e.preventDefault();
        const text = $("mensaje").value.trim();
        if (!text) return;
        if (dcSend({ t: "chat", text })) { addChat(text, true); $("mensaje").value = ""; }
    };
    $("archivo").onchange = e => { const f = e.target.files[0]; e.target.value = ""; if (f) sendFile(f); };
    enter();
})();
