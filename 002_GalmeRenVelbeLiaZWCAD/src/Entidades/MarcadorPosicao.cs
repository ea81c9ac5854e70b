using System;
using BdsColor = Teigha.Colors.Color;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using BdsPoint3d = Teigha.Geometry.Point3d;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>"Onde estou" sobre o mapa: marcador visto de cima —
/// discos (a cabeça), setinha (para onde está olhando) e cone de visão translúcido
/// no chão, na cor do card. Desenhado como transiente, sem gravar nada no desenho.</summary>
internal sealed class MarcadorPosicao : IDisposable
{
    // FindUpd acha a sobrecarga UpdateTransient de 2 parâmetros em tempo de execução
    private static readonly System.Reflection.MethodInfo? _upd = FindUpd();

    private readonly BdsColor _cor, _corClara, _corEscura, _branco;
    private readonly System.Collections.Generic.List<Entity> _ents = new();
    private bool _tem;
    private BdsPoint3d _centroAtual;
    private double _raioAtual, _anguloAtual, _aberturaAtual;
    /// <summary>
    /// Fallback world radius for the marker, kept until a readable view height replaces it in
    /// RaioPelaVista.
    /// </summary>
    private double _raioAnterior = 5;        // usado se nunca conseguir ler a vista

    public MarcadorPosicao(byte r, byte g, byte b)
    {
        _cor = BdsColor.FromRgb(r, g, b);
        // Lighter and darker tints mix each channel 45% toward white or black; for r = 100 the
        // light channel is round(100 + 155 * 0.45) = 170 and the dark one round(100 - 45) = 55.
        _corClara = BdsColor.FromRgb(Mistura(r, 255, 0.45), Mistura(g, 255, 0.45), Mistura(b, 255, 0.45));
        _corEscura = BdsColor.FromRgb(Mistura(r, 0, 0.45), Mistura(g, 0, 0.45), Mistura(b, 0, 0.45));
        _branco = BdsColor.FromRgb(255, 255, 255);
    }
    private static byte Mistura(byte a, byte b, double t) => (byte)Math.Round(a + (b - a) * t);

    private static Teigha.GraphicsInterface.TransientManager TM =>
        Teigha.GraphicsInterface.TransientManager.CurrentTransientManager;

    public void Mostrar(BdsPoint3d centro, double anguloRad, double aberturaGraus = 80)
    {
        // Tamanho proporcional à altura da vista, compensando o zoom.
        double raio = RaioPelaVista();

        // mesma posição/raio/abertura: só gira o que já existe (ou nada, se a
        // orientação também é a mesma).
        if (_tem && _ents.Count > 0
            && Math.Abs(raio - _raioAtual) < 1e-9 * Math.Max(1, raio)
            && Math.Abs(aberturaGraus - _aberturaAtual) < 0.5
            && centro.DistanceTo(_centroAtual) < 1e-9)
        {
            // The early-out path only rotates, so it is taken only when radius, opening (within
            // half a degree) and centre all match the last full drawing.
            double delta = anguloRad - _anguloAtual;
            // normaliza em (-PI, PI]: girar sempre pelo caminho curto
            delta = Math.Atan2(Math.Sin(delta), Math.Cos(delta));
            // Below 1e-7 radians the rotation would be invisible, so nothing is touched.
            if (Math.Abs(delta) < 1e-7) return;          // mesma orientação: nada a fazer
            // The stored angle advances only after every entity rotated; on failure the code falls
            // through to a full redraw with the new angle.
            if (Girar(centro, delta)) { _anguloAtual = anguloRad; return; }
            // se o giro falhar, refaz do zero
        }

        // Clearing first means a full redraw never stacks a second marker on top of the old
        // transients.
        Limpar();
        _centroAtual = centro; _raioAtual = raio; _anguloAtual = anguloRad; _aberturaAtual = aberturaGraus; _tem = true;

        // coordenadas locais (em raios do marcador) giradas pelo ângulo do olhar
        double cs = Math.Cos(anguloRad), sn = Math.Sin(anguloRad);
        double z = centro.Z;
        // Local units are marker radii: (1, 0) lies one radius ahead along the gaze direction
        // after rotation by anguloRad.
        Func<double, double, BdsPoint3d> P = (lx, ly) => new(
            centro.X + (lx * cs - ly * sn) * raio,
            centro.Y + (lx * sn + ly * cs) * raio, z);

        // cone de visão = fatias translúcidas na cor do card
        double metade = Math.Max(15, Math.Min(70, aberturaGraus / 2)) * Math.PI / 180;
        // The cone reaches 6.5 marker radii, so with a view height of 1000 the radius is 11 and
        // the cone is about 71.5 units long.
        double raioVisao = 6.5;                                  // em raios de MARCADOR
        const int fatias = 10;
        bool aceitoTransp = false;
        for (int i = 0; i < fatias; i++)
        {
            // The half-angle is clamped to 15..70 degrees; the default 80 degree opening gives 40,
            // so ten slices of 8 degrees each.
            double ang0 = -metade + 2 * metade * i / fatias;
            double ang1 = -metade + 2 * metade * (i + 1) / fatias;
            // A Solid with its third and fourth points equal draws as a triangle from the centre
            // to the arc chord.
            var pet = new Solid(P(0, 0), P(raioVisao * Math.Cos(ang0), raioVisao * Math.Sin(ang0)),
                                P(raioVisao * Math.Cos(ang1), raioVisao * Math.Sin(ang1)),
                                P(raioVisao * Math.Cos(ang1), raioVisao * Math.Sin(ang1))) { Color = _cor };
            bool ok = Translucidez(pet, 0.62);
            // Only the first slice decides the outline colour; a later failure stops the loop but
            // leaves that choice.
            if (i == 0) aceitoTransp = ok;
            // An opaque cone would hide the map, so when translucency cannot be set the slice is
            // discarded and no more are drawn.
            if (!ok) { try { pet.Dispose(); } catch { }  break; }   // sem translucidez: para de desenhar fatias
            Adicionar(pet);
        }

        // contorno do cone (cor clara se as fatias ficaram translúcidas)
        var c = new Polyline(); c.AddVertexAt(0, new Point2d(centro.X, centro.Y), 0, 0, 0);
        // Eleven arc points (i = 0..10) close the ten slices; together with the centre vertex the
        // outline has twelve vertices.
        for (int i = 0; i <= fatias; i++)
        {
            double ang = -metade + 2 * metade * i / fatias;
            var pt = P(raioVisao * Math.Cos(ang), raioVisao * Math.Sin(ang));
            c.AddVertexAt(i + 1, new Point2d(pt.X, pt.Y), 0, 0, 0);
        }
        c.Closed = true; c.Elevation = z; c.Color = aceitoTransp ? _corClara : _cor;
        Adicionar(c);

        // cabeça em 3D: aro escuro, corpo na cor do card e olho branco no topo
        Disco(centro, raio * 1.05, raio * 0.22, _corEscura, 0);
        // Each disc starts at the top of the previous one (0, 0.22, 0.44 radii), so the rings
        // stack instead of overlapping.
        Disco(centro, raio * 0.85, raio * 0.22, _cor, raio * 0.22);
        Disco(centro, raio * 0.38, raio * 0.20, _branco, raio * 0.44);

        // seta no chão, um pouco acima do cone, apontando para onde está olhando
        // u,0  ->  (3.9,0) ponta ; (1.55,1.45) ; (2.2,0) entalhe ; (1.55,-1.45)
        var seta = new[] { new[] { 3.9, 0 }, new[] { 1.55, 1.45 }, new[] { 2.2, 0 }, new[] { 1.55, -1.45 } };
        // The arrow sits 0.12 radii above the cone so it is not hidden in the cone's plane.
        double zSeta = z + raio * 0.12;
        Func<double, double, BdsPoint3d> Q = (lx, ly) => new(
            centro.X + (lx * cs - ly * sn) * raio,
            centro.Y + (lx * sn + ly * cs) * raio, zSeta);
        // dois triângulos 2D: metade na cor do card, metade na cor clara
        {
            var meio = Q(2.2, 0);
            // The two Solids split the arrow along the tip-to-notch line, giving a two-tone flat
            // arrow that remains even if the extrusion below fails.
            var sA = new Solid(Q(seta[0][0], seta[0][1]), Q(seta[1][0], seta[1][1]), meio, meio) { Color = _cor };
            var sB = new Solid(Q(seta[0][0], seta[0][1]), meio, Q(seta[3][0], seta[3][1]), Q(seta[3][0], seta[3][1])) { Color = _corClara };
            Adicionar(sA); Adicionar(sB);
        }
        // seta extrudada a partir do perfil 2D
        try
        {
            var perfil = new Polyline();
            for (int i = 0; i < seta.Length; i++) { var pt = Q(seta[i][0], seta[i][1]); perfil.AddVertexAt(i, new Point2d(pt.X, pt.Y), 0, 0, 0); }
            perfil.Closed = true; perfil.Elevation = zSeta; perfil.Normal = Vector3d.ZAxis;
            var col = new DBObjectCollection(); col.Add(perfil);
            var regioes = Region.CreateFromCurves(col);
            if (regioes.Count > 0)
            {
                var reg = (Region)regioes[0];
                // The region is only a profile for the extrusion and is disposed once the solid
                // exists.
                var s3 = new Solid3d(); s3.Extrude(reg, raio * 0.55, 0); reg.Dispose();
                s3.Color = _cor; Adicionar(s3);
            }
            perfil.Dispose();
        }
        catch { /* fica só a seta de chão */ }
    }

    /// <summary>Gira TODO o marcador em torno do centro, em vez de apagar e
    /// redesenhar do zero. false se alguma entidade falhar (aí quem chamou refaz tudo).</summary>
    private bool Girar(BdsPoint3d centro, double delta)
    {
        try
        {
            // Rotation is about the marker centre in the XY plane, matching the angle convention
            // used to build the points.
            var m = Matrix3d.Rotation(delta, Vector3d.ZAxis, centro);
            var ints = new IntegerCollection();
            foreach (var e in _ents)
            {
                // o TransformBy sozinho não atualiza a tela: refaz o transiente em seguida
                e.TransformBy(m);
                AtualizarTransient(e, ints);
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>Acha UpdateTransient com 2 parâmetros no TransientManager.</summary>
    private static System.Reflection.MethodInfo? FindUpd()
    {
        foreach (var m in typeof(Teigha.GraphicsInterface.TransientManager).GetMethods())
        {
            if (m.Name != "UpdateTransient" || m.GetParameters().Length != 2) continue;
            return m;
        }
        return null;
    }

    private static void AtualizarTransient(Entity e, IntegerCollection ic)
    {
        // The two-argument UpdateTransient is used when present; otherwise erase and re-add with
        // the same mode and subdrawing 128 used by Adicionar.
        if (_upd != null) { _upd.Invoke(TM, new object[] { e, ic }); return; }
        TM.EraseTransient(e, ic);
        TM.AddTransient(e, Teigha.GraphicsInterface.TransientDrawingMode.DirectTopmost, 128, ic);
    }

    /// <summary>Disco extrudado (REGION → SOLID3D) na altura pedida; se falhar, círculo plano.</summary>
    private void Disco(BdsPoint3d c, double raio, double altura, BdsColor cor, double zOff)
    {
        try
        {
            var circ = new Circle(new BdsPoint3d(c.X, c.Y, c.Z + zOff), Vector3d.ZAxis, raio);
            var objs = new DBObjectCollection { circ };
            // Extrusion needs a Region, so the circle is converted first; if that yields nothing
            // the disc is silently skipped, not replaced by the flat circle.
            var regioes = Region.CreateFromCurves(objs);
            if (regioes.Count > 0)
            {
                var reg = (Region)regioes[0];
                var s3 = new Solid3d();
                s3.Extrude(reg, altura, 0);
                reg.Dispose();
                s3.Color = cor;
                Adicionar(s3);
            }
            circ.Dispose();
        }
        catch
        {   // fallback: plano
            // The flat circle is placed at c without zOff, so fallback discs all lie on the
            // centre's plane.
            var plano = new Circle(c, Vector3d.ZAxis, raio) { Color = cor };
            Adicionar(plano);
        }
    }

    /// <summary>Aplica translucidez por reflexão — se a propriedade não existir,
    /// fica opaco e devolve false.</summary>
    private static bool Translucidez(Entity e, double fracao)
    {
        try
        {
            var p = typeof(Entity).GetProperty("Transparency");
            if (p == null) return false;
            var tipo = p.PropertyType;
            // fracao 0.62 becomes round(255 * 0.38) = 97, passed as a byte to the first
            // single-byte constructor found.
            byte percent = (byte)Math.Round(255 * (1 - fracao));
            var ctor = tipo.GetConstructor(new[] { typeof(byte) });
            var val = ctor != null
                ? ctor.Invoke(new object[] { percent })
                : null;
            if (val == null) return false;
            p.SetValue(e, val);
            return true;
        }
        catch { return false; }
    }

    private void Adicionar(Entity e)
    {   // transiente = não grava nada no DWG
        try
        {
            TM.AddTransient(e, Teigha.GraphicsInterface.TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
            // An entity is tracked only after the transient was added, so Limpar never erases
            // something never shown; on failure it is disposed here.
            _ents.Add(e);
        }
        catch { try { e.Dispose(); } catch { } }
    }

    /// <summary>Raio do marcador em mundo, proporcional à altura da vista atual;
    /// mantém o último valor se a vista não puder ser lida.</summary>
    private double RaioPelaVista()
    {
        try
        {
            using var vista = Bricscad.ApplicationServices.Application.DocumentManager
                .MdiActiveDocument.Editor.GetCurrentView();
            double h = Math.Abs(vista.Height);
            // Marker radius is 1.1% of the view height, keeping its on-screen size constant across
            // zoom.
            if (h > 0) _raioAnterior = h * 0.011;
        }
        catch { }
        return _raioAnterior;
    }

    public void Limpar()
    {
        foreach (var e in _ents)
        {
            // Each step is guarded separately so one failing entity does not stop erasing and
            // disposing the rest.
            try { TM.EraseTransient(e, new IntegerCollection()); } catch { }
            try { e.Dispose(); } catch { }
        }
        _ents.Clear();
        _tem = false;
    }

    public void Dispose() => Limpar();
}
