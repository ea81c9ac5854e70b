using System;
using System.Collections.Generic;
using ZwSoft.ZwCAD.Colors;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.GraphicsInterface;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Marcador de início de medição: uma bolinha na posição da régua + um
    /// triângulo-seta apontando na direção do rumo, com um feixe de visão.
    /// Gráfico TEMPORÁRIO (TransientManager) — não grava no .dwg.
    /// Girar NÃO recria entidades — aplica um Matrix3d.Rotation e atualiza
    /// o transiente.
    /// </summary>
    internal sealed class MarcadorPosicao : IDisposable
    {
        /// <summary>
        /// These four colours are fixed at construction, so every marker drawn by this instance
        /// shares one palette.
        /// </summary>
        private readonly Color _cor;
        private readonly Color _corClara;
        private readonly Color _corEscura;
        private readonly Color _branco;

        private bool _tem;
        private Point3d _centroAtual;
        private double _raioAtual;
        private double _anguloAtual;
        private double _aberturaAtual;
        private readonly List<Entity> _ents = new List<Entity>();
        private double _raioAnterior = 5;

        public MarcadorPosicao(byte r, byte g, byte b)
        {
            _cor = Color.FromRgb(r, g, b);
            // The light shade moves each channel 45% of the way toward 255 and the dark shade 45%
            // toward 0. For example, r = 200 gives 200 + 55 × 0.45 = 224.75, rounded to 225 for
            // the light shade, and 200 − 200 × 0.45 = 110 for the dark one.
            _corClara = Color.FromRgb(Mistura(r, 255, 0.45), Mistura(g, 255, 0.45), Mistura(b, 255, 0.45));
            _corEscura = Color.FromRgb(Mistura(r, 0, 0.45), Mistura(g, 0, 0.45), Mistura(b, 0, 0.45));
            _branco = Color.FromRgb(255, 255, 255);
        }

        private static byte Mistura(byte a, byte b, double t)
        {
            // With t between 0 and 1, the result stays between a and b, so the cast to byte never
            // overflows.
            return (byte)Math.Round(a + (b - a) * t);
        }

        private static TransientManager TM
        {
            get { return TransientManager.CurrentTransientManager; }
        }

        // Localiza por reflexão a sobrecarga de UpdateTransient com 2 parâmetros.
        private static readonly System.Reflection.MethodInfo _upd = FindUpd();
        private static System.Reflection.MethodInfo FindUpd()
        {
            // This takes the first public overload with two parameters. If there is none, _upd
            // stays null and the erase-and-add fallback is used.
            foreach (var m in typeof(TransientManager).GetMethods())
                if (m.Name == "UpdateTransient" && m.GetParameters().Length == 2) return m;
            return null;
        }
        private static void AtualizarTransient(Entity e, IntegerCollection ic)
        {
            // The fallback re-adds the entity with the same mode and subdrawing code
            // (DirectTopmost, 128) that Adicionar uses, so it keeps drawing the same way.
            if (_upd != null) { _upd.Invoke(TM, new object[] { e, ic }); return; }
            TM.EraseTransient(e, ic);
            TM.AddTransient(e, TransientDrawingMode.DirectTopmost, 128, ic);
        }

        // -- API -- --------------------------------------------------------------

        private double RaioPelaVista()
        {
            try
            {
                var doc = ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                using (var v = doc.Editor.GetCurrentView())
                {
                    // The marker size follows the zoom. A view height of 1000 gives a radius of 11
                    // drawing units.
                    var alt = Math.Abs(v.Height);
                    // Altura 0 não atualiza a referência — fica a última boa.
                    if (alt > 0) _raioAnterior = alt * 0.011;
                }
            }
            catch { }
            // If the view cannot be read, the last good radius is returned, which starts at 5.
            return _raioAnterior;
        }

        private void Adicionar(Entity e)
        {
            // An entity enters _ents only after AddTransient succeeds. Otherwise it is disposed
            // here, so Limpar and Girar only ever handle entities that are on screen.
            try { TM.AddTransient(e, TransientDrawingMode.DirectTopmost, 128, new IntegerCollection()); _ents.Add(e); }
            catch { try { e.Dispose(); } catch { } }
        }

        /// <summary>
        /// Mostra (ou ATUALIZA) o marcador: bolinha + triângulo-seta na direção
        /// "anguloRad" (rad, contra-horário de Leste). Se só a direção mudou,
        /// GIRA o existente.
        /// </summary>
        public void Mostrar(Point3d centro, double anguloRad, double aberturaGraus = 80)
        {
            // Raio relativo à vista.
            double r = RaioPelaVista();

            // Já existe e só mudou a direção: GIRA o existente, sem recriar.
            if (_tem && _ents.Count > 0
                && Math.Abs(r - _raioAtual) < 1e-9 * Math.Max(1, r)
                && Math.Abs(aberturaGraus - _aberturaAtual) < 0.5
                && centro.DistanceTo(_centroAtual) < 0.000000001)
            {
                // For example, going from 350° to 10° gives a raw delta of −340°, which becomes
                // +20° after normalising.
                double delta = anguloRad - _anguloAtual;
                // normaliza em (-pi, pi] para girar pelo caminho mais curto
                delta = Math.Atan2(Math.Sin(delta), Math.Cos(delta));

                // A turn this small is not redrawn.
                if (Math.Abs(delta) < 1e-7) return;
                // The stored angle changes only on success. On failure the code falls through and
                // rebuilds everything at the new angle.
                if (Girar(centro, delta))
                {
                    _anguloAtual = anguloRad;
                    return;
                }
                // Falhou (TransformBy/Update) → cai no Recriar abaixo
            }

            // Primeira vez / centro mudou: recria tudo
            Limpar();
            // This state is set after Limpar because Limpar clears _tem.
            _centroAtual = centro;
            _raioAtual = r;
            _anguloAtual = anguloRad;
            _aberturaAtual = aberturaGraus;
            _tem = true;

            // Vértice local → ponto de mundo (frame: Leste/Norte)
            double cs = Math.Cos(anguloRad), sn = Math.Sin(anguloRad);
            double z = centro.Z;
            // W maps local coordinates to world coordinates. Local x points along the heading, y
            // is to its left, and both are in units of r.
            Func<double, double, Point3d> W = (lx, ly) =>
                new Point3d(centro.X + (lx * cs - ly * sn) * r,
                            centro.Y + (lx * sn + ly * cs) * r, z);

            // ------------------ FEIXE (leque semitransparente) ------------------
            // Meia abertura limitada entre 15° e 70°, em fatias triangulares.
            double aber = Math.Max(15, Math.Min(70, aberturaGraus / 2.0)) * Math.PI / 180.0;
            double C = 6.5;                    // alcance (relativo à vista)
            const int FATIAS = 10;
            bool tranluc = false;
            for (int i = 0; i < FATIAS; i++)
            {
                // With a 40° half opening, the ten slices are 8° each and together cover −40° to
                // +40°.
                double a0 = -aber + (2 * aber) * i / FATIAS;
                double a1 = -aber + (2 * aber) * (i + 1) / FATIAS;
                // Repeating the fourth point turns the Solid into a triangle whose apex is at the
                // centre.
                var s = new Solid(
                    W(0, 0),
                    W(C * Math.Cos(a0), C * Math.Sin(a0)),
                    W(C * Math.Cos(a1), C * Math.Sin(a1)),
                    W(C * Math.Cos(a1), C * Math.Sin(a1))
                );
                s.Color = _cor;
                bool okT = Translucidez(s, 0.62);
                // The outline colour depends only on the first slice. If translucency cannot be
                // applied, the fan stops and only the outline is drawn.
                if (i == 0) tranluc = okT;
                if (!okT) { try { s.Dispose(); } catch { } break; }
                Adicionar(s);
            }
            Polyline poly = new Polyline();
            // The outline runs from the centre through the 11 arc points and closes back to the
            // centre. It is 2D, so its height comes from Elevation.
            poly.AddVertexAt(0, new Point2d(centro.X, centro.Y), 0, 0, 0);
            for (int i = 0; i <= FATIAS; i++)
            {
                double a = -aber + (2 * aber) * i / FATIAS;
                Point3d p = W(C * Math.Cos(a), C * Math.Sin(a));
                poly.AddVertexAt(i + 1, new Point2d(p.X, p.Y), 0, 0, 0);
            }
            poly.Closed = true;
            poly.Elevation = z;
            poly.Color = tranluc ? _corClara : _cor;
            Adicionar(poly);

            // -------------- MARCADOR — "GPS+" estilo Google Earth --------------
            // Base-prato escura debaixo + corpo médio + miolo branco
            // + cabeça (triângulo). Tudo ancorado no centro da régua e no
            // Z da régua — só orientado pelo ângulo.
            Disco(centro, r * 1.05, r * 0.22, _corEscura, 0.0);
            Disco(centro, r * 0.85, r * 0.22, _cor, r * 0.22);
            Disco(centro, r * 0.38, r * 0.20, _branco, r * 0.44);

            // These head vertices are in units of r along the local axes used by W. The notch at x
            // = 2.2 sits between the tip at 3.9 and the flanks at 1.55.
            double[][] head = new double[][]
            {
                new[] { 3.9, 0.0 },      // ponta
                new[] { 1.55, +1.45 },   // aba esquerda
                new[] { 2.2, 0.0 },      // recua (cava central)
                new[] { 1.55, -1.45 },   // aba direita
            };
            // The arrow is lifted 0.12r so it does not sit in the same plane as the fan.
            double zSeta = z + r * 0.12;
            Func<double, double, Point3d> W3 = (lx, ly) =>
                new Point3d(centro.X + (lx * cs - ly * sn) * r,
                            centro.Y + (lx * sn + ly * cs) * r, zSeta);
            // The head is split along the notch into two flat triangles. Each side gets a
            // different shade, which makes it read as a ridge.
            var s1 = new Solid(W3(head[0][0], head[0][1]), W3(head[1][0], head[1][1]),
                               W3(head[2][0], head[2][1]), W3(head[2][0], head[2][1]));
            var s2 = new Solid(W3(head[0][0], head[0][1]), W3(head[2][0], head[2][1]),
                               W3(head[3][0], head[3][1]), W3(head[3][0], head[3][1]));
            s1.Color = _cor;
            s2.Color = _corClara;
            Adicionar(s1);
            Adicionar(s2);
            // Triângulo da cabeça EXTRUDADO verticalmente (volume real).
            try
            {
                Polyline loopH = new Polyline();
                for (int i = 0; i < head.Length; i++)
                {
                    Point3d p = W(head[i][0], head[i][1]);
                    loopH.AddVertexAt(i, new Point2d(p.X, p.Y), 0, 0, 0);
                }
                loopH.Closed = true;
                loopH.Elevation = zSeta;
                loopH.Normal = Vector3d.ZAxis;
                var cortesH = new DBObjectCollection();
                cortesH.Add(loopH);
                // The closed loop becomes a region, and that region is extruded upward by 0.55r.
                // If creation fails, the flat arrow drawn above still remains.
                DBObjectCollection regs = Region.CreateFromCurves(cortesH);
                if (regs.Count > 0)
                {
                    Region reg = (Region)regs[0];
                    var extH = new Solid3d();
                    extH.Extrude(reg, r * 0.55, 0.0);
                    reg.Dispose();
                    extH.Color = _cor;
                    Adicionar(extH);
                }
                loopH.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Gira o conjunto todo em torno de Z pelo centro, aplicando o MESMO
        /// Matrix3d em cada entidade e atualizando seu gráfico transiente.
        /// Retorna true se conseguiu; false → o chamador recria.
        /// </summary>
        private bool Girar(Point3d centro, double delta)
        {
            try
            {
                // One matrix about the centre's Z axis turns every piece together, so they keep
                // their relative layout.
                var m = Matrix3d.Rotation(delta, Vector3d.ZAxis, centro);
                var ic = new IntegerCollection();
                foreach (Entity e in _ents)
                {
                    // If any entity fails partway through, Mostrar calls Limpar and rebuilds, so a
                    // partial turn is not left on screen.
                    e.TransformBy(m);
                    AtualizarTransient(e, ic);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Disco (cilindro) com base circular no centro da régua (XY), elevada
        /// de 'zOff' e com altura 'altura'. Se a extrusão falhar, desenha só o
        /// círculo.
        /// </summary>
        private void Disco(Point3d c, double raio, double altura, Color cor, double zOff)
        {
            try
            {
                var circ = new Circle(new Point3d(c.X, c.Y, c.Z + zOff),
                                      Vector3d.ZAxis, raio);
                var cortes = new DBObjectCollection();
                cortes.Add(circ);
                DBObjectCollection regioes = Region.CreateFromCurves(cortes);
                if (regioes.Count > 0)
                {
                    Region reg = (Region)regioes[0];
                    var ext = new Solid3d();
                    ext.Extrude(reg, altura, 0.0);
                    reg.Dispose();
                    ext.Color = cor;
                    Adicionar(ext);
                }
                circ.Dispose();
            }
            catch
            {
                // This fallback circle sits at the centre's own Z and ignores zOff.
                var circ2 = new Circle(c, Vector3d.ZAxis, raio) { Color = cor };
                Adicionar(circ2);
            }
        }

        /// <summary>
        /// Translucidez do sólido do feixe, pela propriedade Entity.Transparency
        /// lida por reflexão. Retorna false se não for possível aplicar.
        /// </summary>
        private static bool Translucidez(Entity e, double fracao)
        {
            try
            {
                var p = typeof(Entity).GetProperty("Transparency");
                if (p == null) return false;
                var t = p.PropertyType;
                // The fraction is how see-through the entity is. For example, 0.62 gives alpha =
                // round(255 × 0.38) = 97.
                byte alpha = (byte)Math.Round(255.0 * (1.0 - fracao));
                var ctor = t.GetConstructor(new[] { typeof(byte) });
                object val = ctor != null ? ctor.Invoke(new object[] { alpha }) : null;
                if (val == null) return false;
                p.SetValue(e, val, null);
                return true;
            }
            catch { return false; }
        }

        /// <summary>Limpa os gráficos transientes.</summary>
        public void Limpar()
        {
            // Each transient is erased before its entity is disposed, so the manager never draws
            // an entity that has been freed.
            foreach (Entity e in _ents)
            {
                // Apaga o gráfico transiente antes do Dispose.
                try { TM.EraseTransient(e, new IntegerCollection()); }
                catch { }
                try { e.Dispose(); } catch { }
            }
            _ents.Clear();
            _tem = false;
        }

        public void Dispose()
        {
            Limpar();
        }
    }
}
