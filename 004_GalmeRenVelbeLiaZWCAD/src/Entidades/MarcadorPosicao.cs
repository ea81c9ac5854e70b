using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Marcador de posição e direção desenhado como transientes: cone de visão
    /// translúcido, discos extrudados na posição e seta extrudada apontando na
    /// direção. O tamanho acompanha a altura da vista atual. Se só o ângulo muda,
    /// as entidades existentes são giradas sem recriar.
    /// </summary>
    internal sealed class MarcadorPosicao : IDisposable
    {
        private readonly Color _cor;
        private readonly Color _corClara, _corEscura, _branco;
        private bool _tem;
        private Point3d _centroAtual;
        private double _raioAtual, _anguloAtual, _aberturaAtual;
        private readonly List<Entity> _ents = new List<Entity>();
        private double _raioAnterior = 5.0;

        public MarcadorPosicao(byte r, byte g, byte b)
        {
            _cor      = Color.FromRgb(r, g, b);
            _corClara = Color.FromRgb(Mistura(r, 255, 0.45), Mistura(g, 255, 0.45), Mistura(b, 255, 0.45));
            _corEscura = Color.FromRgb(Mistura(r, 0, 0.45), Mistura(g, 0, 0.45), Mistura(b, 0, 0.45));
            _branco = Color.FromRgb(255, 255, 255);
        }

        private static byte Mistura(byte a, byte b, double t)
            => (byte)Math.Round(a + (b - a) * t);

        private static TransientManager TM => TransientManager.CurrentTransientManager;

        // Cacheado: procura UpdateTransient por reflexão uma vez só.
        private static readonly MethodInfo _upd = FindUpd();

        /// <summary>Mostra/atualiza os marcadores. Recria só se mudou a geometria/raio/abertura; caso contrário pode girar o existente.</summary>
        public void Mostrar(Point3d centro, double anguloRad, double aberturaGraus = 80.0)
        {
            double raio = RaioPelaVista();

            // Se já tem e só o ângulo mudou: GIRA no mesmo lugar (sem apagar/criar = sem flicker).
            if (_tem && _ents.Count > 0
                && Math.Abs(raio - _raioAtual) < 1e-9 * Math.Max(1.0, raio)
                && Math.Abs(aberturaGraus - _aberturaAtual) < 0.5
                && centro.DistanceTo(_centroAtual) < 1e-9)
            {
                double delta = anguloRad - _anguloAtual;
                // Wraps the difference into [-π, π] so a turn from just under 2π to just over 0
                // rotates by a small step instead of almost a full circle.
                delta = Math.Atan2(Math.Sin(delta), Math.Cos(delta));
                if (Math.Abs(delta) < 1e-7) return;
                // The stored angle advances only when the rotation succeeded; on failure execution
                // falls through to a full rebuild from the new angle.
                if (Girar(centro, delta)) { _anguloAtual = anguloRad; return; }
                // se falhar o giro, cai pra recriar
            }

            // Limpar erases and disposes every previous transient before the new set is built, so
            // only one marker is ever on screen.
            Limpar();
            _centroAtual = centro; _raioAtual = raio; _anguloAtual = anguloRad;
            _aberturaAtual = aberturaGraus; _tem = true;

            double cs = Math.Cos(anguloRad), sn = Math.Sin(anguloRad);
            double z = centro.Z;
            // Maps a local point in marker units (x along the heading) to world coordinates:
            // rotate by the angle, scale by the radius, then offset from the centre at its Z.
            Func<double, double, Point3d> W = (lx, ly) => new Point3d(
                centro.X + (lx * cs - ly * sn) * raio,
                centro.Y + (lx * sn + ly * cs) * raio, z);

            // 1) CONE DE VISÃO: 10 triângulos (meia abertura = aberturaGraus/2, raio 6,5).
            //    Translucidez 62%; se não der para aplicar, fica só o contorno.
            double half = Math.Max(15.0, Math.Min(70.0, aberturaGraus / 2.0)) * Math.PI / 180.0;
            const double CR = 6.5;
            bool coneTransl = false;
            for (int i = 0; i < 10; i++)
            {
                double a1 = -half + 2 * half * i / 10.0;
                double a2 = -half + 2 * half * (i + 1) / 10.0;
                // A Solid with the third and fourth points equal draws a triangle.
                var tri = new Solid(W(0, 0),
                    W(CR * Math.Cos(a1), CR * Math.Sin(a1)),
                    W(CR * Math.Cos(a2), CR * Math.Sin(a2)),
                    W(CR * Math.Cos(a2), CR * Math.Sin(a2)));
                tri.Color = _cor;
                bool ok = Translucidez(tri, 0.62);
                // The first slice decides the contour colour; if translucency cannot be set on it,
                // the loop stops and only the outline is left.
                if (i == 0) coneTransl = ok;
                if (!ok) { try { tri.Dispose(); } catch { } break; }
                Adicionar(tri);
            }
            // borda fina do cone (1 polilinha por cima — dá contorno ao leque)
            var bcone = new Polyline();
            bcone.AddVertexAt(0, new Point2d(centro.X, centro.Y), 0, 0, 0);
            for (int i = 0; i <= 10; i++)
            {
                double a = -half + 2 * half * i / 10.0;
                Point3d wp = W(CR * Math.Cos(a), CR * Math.Sin(a));
                bcone.AddVertexAt(i + 1, new Point2d(wp.X, wp.Y), 0, 0, 0);
            }
            bcone.Closed = true; bcone.Elevation = z;
            // A lighter outline over a translucent fan, the full colour when the fan is absent.
            bcone.Color = coneTransl ? _corClara : _cor;
            Adicionar(bcone);

            // 2) DISCOS na posição: halo escuro (maior, embaixo) +
            //    disco na cor + miolo branco, cada um mais alto que o anterior.
            Disco(centro, raio * 1.05, raio * 0.22, _corEscura, 0.0);
            Disco(centro, raio * 0.85, raio * 0.22, _cor, raio * 0.22);
            Disco(centro, raio * 0.38, raio * 0.20, _branco, raio * 0.44);
            // 3) SETA: 2 triângulos planos no plano elevado + corpo extrudado
            //    (Region → Solid3d) na cor do marcador.
            var pts = new double[][] {
                new[]{ 3.9, 0.0 }, new[]{ 1.55, 1.45 }, new[]{ 2.2, 0.0 }, new[]{ 1.55, -1.45 } };
            // The flat arrow halves lie at 0.12 of the radius, inside the lowest disc's height,
            // while the extruded body rises from the same plane to 0.67 of the radius.
            double zSeta = z + raio * 0.12;          // plano da seta.
            Func<double, double, Point3d> WA = (lx, ly) => new Point3d(
                centro.X + (lx * cs - ly * sn) * raio,
                centro.Y + (lx * sn + ly * cs) * raio, zSeta);
            var hA = new Solid(WA(pts[0][0], pts[0][1]), WA(pts[1][0], pts[1][1]), WA(pts[2][0], pts[2][1]), WA(pts[2][0], pts[2][1]));
            var hB = new Solid(WA(pts[0][0], pts[0][1]), WA(pts[2][0], pts[2][1]), WA(pts[3][0], pts[3][1]), WA(pts[3][0], pts[3][1]));
            hA.Color = _cor;
            hB.Color = _corClara;
            Adicionar(hA);
            Adicionar(hB);
            try
            {
                // Only the polyline's X and Y are taken from W; its height comes from Elevation
                // set below.
                var region = new Polyline();
                for (int i = 0; i < pts.Length; i++)
                {
                    Point3d wp = W(pts[i][0], pts[i][1]);
                    region.AddVertexAt(i, new Point2d(wp.X, wp.Y), 0, 0, 0);
                }
                region.Closed = true; region.Elevation = zSeta; region.Normal = Vector3d.ZAxis;
                var row = new DBObjectCollection { region };
                var regs = Region.CreateFromCurves(row);
                if (regs.Count > 0)
                {
                    var reg = (Region)regs[0];
                    var sol = new Solid3d();
                    sol.Extrude(reg, raio * 0.55, 0);
                    reg.Dispose();
                    sol.Color = _cor;
                    Adicionar(sol);
                }
                region.Dispose();
            }
            catch { /* sem seta 3D se a região falhar */ }
        }

        /// <summary>Gira todas as entidades já criadas em torno do centro (rápido, sem recriar).</summary>
        private bool Girar(Point3d centro, double delta)
        {
            try
            {
                var mat = Matrix3d.Rotation(delta, Vector3d.ZAxis, centro);
                var ic = new IntegerCollection();
                foreach (var e in _ents)
                {
                    // Entities are transformed in place; every one must already be registered as a
                    // transient, which holds since only added entities are kept in the list.
                    e.TransformBy(mat);
                    AtualizarTransient(e, ic);   // redesenha o transient na tela
                }
                return true;
            }
            catch { return false; }
        }

        // Procura o método UpdateTransient de 2 parâmetros no TransientManager.
        private static MethodInfo FindUpd()
        {
            foreach (var mi in typeof(TransientManager).GetMethods())
                if (mi.Name == "UpdateTransient" && mi.GetParameters().Length == 2) return mi;
            return null;
        }

        // Atualiza o transient: usa UpdateTransient se existir; senão erase+readd.
        private static void AtualizarTransient(Entity e, IntegerCollection ic)
        {
            if (_upd != null)
            {
                _upd.Invoke(TM, new object[] { e, ic });
                return;
            }
            // Without UpdateTransient the entity is re-added with the same mode and 128 used when
            // it was first added.
            TM.EraseTransient(e, ic);
            TM.AddTransient(e, TransientDrawingMode.DirectTopmost, 128, ic);
        }

        /// <summary>Disco fino extrudado (Region→Solid3d) p/ sombra e contorno. Fallback: Circle 2D.</summary>
        private void Disco(Point3d c, double raio, double altura, Color cor, double zOff)
        {
            try
            {
                var circ = new Circle(new Point3d(c.X, c.Y, c.Z + zOff), Vector3d.ZAxis, raio);
                var row = new DBObjectCollection { circ };
                var regs = Region.CreateFromCurves(row);
                if (regs.Count > 0)
                {
                    var reg = (Region)regs[0];
                    var sol = new Solid3d();
                    sol.Extrude(reg, altura, 0);
                    reg.Dispose();
                    sol.Color = cor;
                    Adicionar(sol);
                }
                circ.Dispose();
            }
            catch
            {
                var dsk = new Circle(c, Vector3d.ZAxis, raio) { Color = cor };
                Adicionar(dsk);      // fallback 2D plano
            }
        }

        /// <summary>Aplica translucidez via Entity.Transparency (por reflexão). true se aplicou.</summary>
        private static bool Translucidez(Entity e, double fracao)
        {
            try
            {
                var prop = typeof(Entity).GetProperty("Transparency");
                if (prop == null) return false;
                var t = prop.PropertyType;                       // Transparency
                // Translucency fraction to alpha: 0.62 gives round(255 × 0.38) = 97.
                byte ct = (byte)Math.Round(255.0 * (1.0 - fracao));   // alfa
                var ctor = t.GetConstructor(new[] { typeof(byte) });
                object tobj = ctor != null ? ctor.Invoke(new object[] { ct }) : null;
                if (tobj == null) return false;
                prop.SetValue(e, tobj, null);
                return true;
            }
            catch { return false; }
        }

        private void Adicionar(Entity e)
        {
            try
            {
                TM.AddTransient(e, TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
                // An entity enters the list only after being shown, so Limpar and Girar handle
                // only displayed transients; one that fails to show is disposed at once.
                _ents.Add(e);
            }
            catch { try { e.Dispose(); } catch { } }
        }

        /// <summary>Raio proporcional à vista atual (cresce no zoom out) + reusa o anterior se o zoom é invalido.</summary>
        private double RaioPelaVista()
        {
            try
            {
                using (var v = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.GetCurrentView())
                {
                    double altura = Math.Abs(v.Height);
                    // Radius is 1.1% of the view height: a view 1000 units tall gives 11. A zero
                    // height or error keeps the last value, 5 at start.
                    if (altura > 0) _raioAnterior = altura * 0.011;
                }
            }
            catch { }
            return _raioAnterior;
        }

        public void Limpar()
        {
            foreach (var e in _ents)
            {
                try { TM.EraseTransient(e, new IntegerCollection()); } catch { }
                try { e.Dispose(); } catch { }
            }
            _ents.Clear();
            // Clearing the flag forces the next Mostrar to build afresh.
            _tem = false;
        }

        public void Dispose() => Limpar();
    }
}
