'use strict';
// WebRTC camera samples for CameraRtc: the window does the signaling over HTTP, this page runs the
// media. One recvonly video connection per id; the first frame is taken as a JPEG.
(function () {
  const connections = new Map();
  const post = message => window.chrome.webview.postMessage(message);
  // The window waits 15 s for a result, so the page gives up on a frame after 12 s.
  const within = (promise, ms) => Promise.race([promise, new Promise((_, reject) => setTimeout(() => reject(new Error('timeout')), ms))]);

  window.captureOffer = async id => {
    let sdp = null;
    try {
      const connection = new RTCPeerConnection();
      connections.set(id, connection);
      connection.addTransceiver('video', { direction: 'recvonly' });
      await connection.setLocalDescription(await connection.createOffer());
      // The offer goes out only when ICE gathering has finished, so it carries every candidate.
      if (connection.iceGatheringState !== 'complete') {
        await new Promise(resolve => connection.addEventListener('icegatheringstatechange', () => {
          if (connection.iceGatheringState === 'complete') resolve();
        }));
      }
      sdp = connection.localDescription.sdp;
    } catch (error) { }
    post({ type: 'captureOffer', id, sdp });
  };

  window.captureAnswer = async (id, sdp) => {
    const result = { type: 'captureResult', id, outcome: 'no_frame', jpeg: null, width: 0, height: 0, codec: null };
    const connection = connections.get(id);
    try {
      const stream = new Promise(resolve => connection.addEventListener('track', event => resolve(event.streams[0] || new MediaStream([event.track]))));
      await connection.setRemoteDescription({ type: 'answer', sdp });
      const video = Object.assign(document.createElement('video'), { muted: true, playsInline: true });
      video.srcObject = await within(stream, 12000);
      const frame = new Promise(resolve => video.requestVideoFrameCallback(() => resolve()));
      await video.play();
      await within(frame, 12000);
      const canvas = Object.assign(document.createElement('canvas'), { width: video.videoWidth, height: video.videoHeight });
      canvas.getContext('2d').drawImage(video, 0, 0);
      Object.assign(result, { outcome: 'frame', jpeg: canvas.toDataURL('image/jpeg', 0.9).split(',')[1], width: canvas.width, height: canvas.height, codec: await codec(connection) });
    } catch (error) { }
    post(result);
  };

  window.captureClose = () => {
    connections.forEach(connection => connection.close());
    connections.clear();
  };

  // The negotiated video codec, such as "h264", from the inbound stream's statistics.
  async function codec(connection) {
    const stats = await connection.getStats();
    for (const entry of stats.values()) {
      if (entry.type === 'inbound-rtp' && entry.kind === 'video' && stats.get(entry.codecId)) {
        return stats.get(entry.codecId).mimeType.replace(/^video\//i, '').toLowerCase();
      }
    }
    return null;
  }
})();
