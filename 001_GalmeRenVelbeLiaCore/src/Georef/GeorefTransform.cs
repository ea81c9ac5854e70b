using System;

namespace GalmeRen.VelbeLia.Core.Georef
{
    /// <summary>
    /// Georreferência do desenho: o sistema (EPSG) e a transformação de semelhança entre o
    /// desenho e o mundo — mundo = Escala · Rotação(Rotacao) · desenho + Offset; Z só desloca.
    /// Sem transformação (identidade), o desenho já está em coordenadas de mundo.
    /// </summary>
    public class GeorefTransform
    {
        /// <summary>Tolerância da identidade: offsets em unidades, rotação em radianos, escala relativa.</summary>
        private const double Tol = 1e-9;

        public int Epsg { get; set; }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public double OffsetZ { get; set; }
        /// <summary>Rotação do desenho para o mundo, em radianos (anti-horária).</summary>
        public double Rotacao { get; set; }
        public double Escala { get; set; } = 1.0;

        public bool EhIdentidade =>
            Math.Abs(OffsetX) < Tol && Math.Abs(OffsetY) < Tol && Math.Abs(OffsetZ) < Tol &&
            Math.Abs(Rotacao) < Tol && Math.Abs(Escala - 1.0) < Tol;

        /// <summary>Do desenho para o mundo (coordenadas do EPSG).</summary>
        public (double X, double Y, double Z) DesenhoParaMundo(double x, double y, double z = 0)
        {
            double c = Math.Cos(Rotacao), s = Math.Sin(Rotacao);
            return (Escala * (c * x - s * y) + OffsetX,
                    Escala * (s * x + c * y) + OffsetY,
                    z + OffsetZ);
        }

        /// <summary>Do mundo para o desenho: o inverso de <see cref="DesenhoParaMundo"/>.</summary>
        public (double X, double Y, double Z) MundoParaDesenho(double x, double y, double z = 0)
        {
            if (Math.Abs(Escala) < 1e-15) throw new InvalidOperationException("escala da georreferência é zero");
            double dx = x - OffsetX, dy = y - OffsetY;
            double c = Math.Cos(Rotacao), s = Math.Sin(Rotacao);
            return ((c * dx + s * dy) / Escala,
                    (-s * dx + c * dy) / Escala,
                    z - OffsetZ);
        }

        /// <summary>
        /// A transformação que leva dois pontos do desenho aos dois pontos de mundo dados (E, N):
        /// escala e rotação pelo segmento entre eles, offset pelo primeiro ponto.
        /// </summary>
        public static GeorefTransform DeDoisPontos((double X, double Y) desenho1, (double E, double N) mundo1,
            (double X, double Y) desenho2, (double E, double N) mundo2)
        {
            double ddx = desenho2.X - desenho1.X, ddy = desenho2.Y - desenho1.Y;
            double dmx = mundo2.E - mundo1.E, dmy = mundo2.N - mundo1.N;
            double ld = Math.Sqrt(ddx * ddx + ddy * ddy), lm = Math.Sqrt(dmx * dmx + dmy * dmy);
            if (ld < 1e-12 || lm < 1e-12)
                throw new ArgumentException("os dois pontos precisam ser diferentes, no desenho e no mundo");
            var g = new GeorefTransform
            {
                Escala = lm / ld,
                Rotacao = Math.Atan2(dmy, dmx) - Math.Atan2(ddy, ddx)
            };
            // Rotação entre -π e π, para o relatório em graus não passar de 180°.
            while (g.Rotacao > Math.PI) g.Rotacao -= 2 * Math.PI;
            while (g.Rotacao < -Math.PI) g.Rotacao += 2 * Math.PI;
            double c = Math.Cos(g.Rotacao), s = Math.Sin(g.Rotacao);
            g.OffsetX = mundo1.E - g.Escala * (c * desenho1.X - s * desenho1.Y);
            g.OffsetY = mundo1.N - g.Escala * (s * desenho1.X + c * desenho1.Y);
            return g;
        }
    }
}
