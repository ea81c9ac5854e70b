// Visão de uma foto num canvas, comum ao tour (tour.html) e aos bubbles (bubble.html).
// Panorama equirretangular: perspectiva desenhada pixel a pixel; azimute (az) a partir do eixo X,
// anti-horário visto de cima, e elevação (el) a partir do horizonte. A coluna do meio da imagem é
// az = 0 e o az cresce para a esquerda; a linha do meio é el = 0. Foto comum: mostrada inteira.
// Arrastar gira a vista, a roda aproxima; um clique sem arrastar vai a aoClicar(x, y).
function Pano(canvas, aoMudar, aoClicar) {
  var p = this, ini = null;
  p.cv = canvas; p.ctx = canvas.getContext('2d');
  p.yaw = 0; p.pitch = 0; p.fov = 1.6; p.img = null;
  p.aoMudar = aoMudar || function () {}; p.aoDesenhar = function () {};
  canvas.addEventListener('mousedown', function (e) { ini = { x: e.clientX, y: e.clientY, yaw: p.yaw, pitch: p.pitch, moveu: false }; });
  window.addEventListener('mousemove', function (e) {
    if (!ini || !p.esferica) return;
    var dx = e.clientX - ini.x, dy = e.clientY - ini.y, k = p.fov / p.cv.width;
    if (Math.abs(dx) + Math.abs(dy) > 3) ini.moveu = true;
    p.yaw = ini.yaw + dx * k;
    p.pitch = Math.max(-1.5, Math.min(1.5, ini.pitch + dy * k));
    p.pedir();
  });
  window.addEventListener('mouseup', function (e) {
    if (ini && !ini.moveu && aoClicar) { var r = canvas.getBoundingClientRect(); aoClicar(e.clientX - r.left, e.clientY - r.top); }
    ini = null;
  });
  canvas.addEventListener('wheel', function (e) {
    e.preventDefault();
    p.fov = Math.max(0.3, Math.min(2.4, p.fov * (e.deltaY > 0 ? 1.1 : 0.9)));
    p.pedir();
  });
  window.addEventListener('resize', function () { p.pedir(); });
}

// Carrega a imagem; esfericaPixel = [largura, altura] de um pixel em radianos (sem ele: 2π/w e π/h,
// e a foto só é panorama se tiver o dobro da altura na largura).
Pano.prototype.carregar = function (url, esfericaPixel, pronto) {
  var p = this, img = new Image();
  img.onload = function () {
    var c = document.createElement('canvas');
    c.width = img.width; c.height = img.height;
    c.getContext('2d').drawImage(img, 0, 0);
    p.img = img; p.w = img.width; p.h = img.height;
    p.dados = c.getContext('2d').getImageData(0, 0, p.w, p.h).data;
    p.esferica = !!esfericaPixel || Math.abs(p.w / p.h - 2) < 0.05;
    p.pw = esfericaPixel ? esfericaPixel[0] : 2 * Math.PI / p.w;
    p.ph = esfericaPixel ? esfericaPixel[1] : Math.PI / p.h;
    p.desenhar();
    if (pronto) pronto(true);
  };
  img.onerror = function () { p.img = null; p.desenhar(); if (pronto) pronto(false); };
  // As fotos vêm de outra origem que a página: sem CORS, getImageData recusa a imagem.
  img.crossOrigin = 'anonymous';
  img.src = url;
};

Pano.prototype.pedir = function () {
  var p = this;
  if (!p.pendente) { p.pendente = true; requestAnimationFrame(function () { p.pendente = false; p.desenhar(); p.aoMudar(); }); }
};

// Base da câmera: frente, direita e cima, no referencial da imagem.
Pano.prototype.base = function () {
  var cy = Math.cos(this.yaw), sy = Math.sin(this.yaw), cp = Math.cos(this.pitch), sp = Math.sin(this.pitch);
  return { f: [cp * cy, cp * sy, sp], d: [sy, -cy, 0], c: [-sp * cy, -sp * sy, cp], foco: this.cv.width / 2 / Math.tan(this.fov / 2) };
};

// Direção (az, el) e pixel da imagem (col, lin) sob o ponto (x, y) do canvas.
Pano.prototype.raio = function (x, y) {
  var b = this.base(), u = x - this.cv.width / 2, v = this.cv.height / 2 - y, r = [0, 0, 0];
  for (var i = 0; i < 3; i++) r[i] = b.f[i] * b.foco + b.d[i] * u + b.c[i] * v;
  var az = Math.atan2(r[1], r[0]), el = Math.atan2(r[2], Math.hypot(r[0], r[1]));
  return { az: az, el: el, col: this.w / 2 - az / this.pw, lin: this.h / 2 - el / this.ph };
};

// Ponto do canvas onde aparece a direção (az, el); null se fica atrás da câmera.
Pano.prototype.projetar = function (az, el) {
  var b = this.base(), r = [Math.cos(el) * Math.cos(az), Math.cos(el) * Math.sin(az), Math.sin(el)];
  var z = r[0] * b.f[0] + r[1] * b.f[1] + r[2] * b.f[2];
  if (z <= 0.01) return null;
  var x = r[0] * b.d[0] + r[1] * b.d[1] + r[2] * b.d[2], y = r[0] * b.c[0] + r[1] * b.c[1] + r[2] * b.c[2];
  return { x: this.cv.width / 2 + b.foco * x / z, y: this.cv.height / 2 - b.foco * y / z };
};

Pano.prototype.desenhar = function () {
  var cv = this.cv, W = cv.width = cv.clientWidth, H = cv.height = cv.clientHeight, ctx = this.ctx;
  ctx.fillStyle = '#1e1e1e'; ctx.fillRect(0, 0, W, H);
  if (!this.img || !W || !H) return;
  if (!this.esferica) {
    var e = Math.min(W / this.w, H / this.h);
    ctx.drawImage(this.img, (W - this.w * e) / 2, (H - this.h * e) / 2, this.w * e, this.h * e);
  } else {
    var out = ctx.createImageData(W, H), o = out.data, src = this.dados, b = this.base();
    for (var y = 0, k = 0; y < H; y++) {
      var v = H / 2 - y;
      for (var x = 0; x < W; x++, k += 4) {
        var u = x - W / 2;
        var rx = b.f[0] * b.foco + b.d[0] * u + b.c[0] * v, ry = b.f[1] * b.foco + b.d[1] * u + b.c[1] * v, rz = b.f[2] * b.foco + b.c[2] * v;
        var col = Math.floor(this.w / 2 - Math.atan2(ry, rx) / this.pw), lin = Math.floor(this.h / 2 - Math.atan2(rz, Math.hypot(rx, ry)) / this.ph);
        if (col < 0 || col >= this.w || lin < 0 || lin >= this.h) { o[k + 3] = 255; continue; }
        var s = (lin * this.w + col) * 4;
        o[k] = src[s]; o[k + 1] = src[s + 1]; o[k + 2] = src[s + 2]; o[k + 3] = 255;
      }
    }
    ctx.putImageData(out, 0, 0);
  }
  this.aoDesenhar(ctx);
};

// Mensagens do plug-in: chegam como texto JSON (PostWebMessageAsString) ou já como objeto (PostWebMessageAsJson).
function aoReceber(trata) {
  if (window.chrome && chrome.webview)
    chrome.webview.addEventListener('message', function (e) { trata(typeof e.data === 'string' ? JSON.parse(e.data) : e.data); });
}
function enviar(msg) {
  if (window.chrome && chrome.webview) chrome.webview.postMessage(msg);
}
