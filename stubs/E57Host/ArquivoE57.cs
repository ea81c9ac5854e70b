// Stand-in for the E57 reader program (e57host) the plug-in starts beside itself: this file reads an
// ASTM E2807 (E57) file as its structure lays it out: 1024-byte physical pages (1020 bytes of data and
// a 4-byte CRC), the 48-byte file header, the XML section, blob sections (the images) and
// compressed-vector sections (the points: data packets carrying one bytestream per field).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace GalmeRen.VelbeLia.Stubs.E57Host
{
    /// <summary>Um arquivo E57 aberto para leitura.</summary>
    internal sealed class ArquivoE57 : IDisposable
    {
        const int Pagina = 1024, Util = 1020;
        readonly FileStream _f;

        /// <summary>O elemento e57Root da seção XML.</summary>
        public readonly XElement Raiz;

        public ArquivoE57(string caminho)
        {
            _f = File.OpenRead(caminho);
            var cab = new byte[48];
            Ler(0, cab, 0, cab.Length);
            if (Encoding.ASCII.GetString(cab, 0, 8) != "ASTM-E57")
                throw new InvalidDataException(Path.GetFileName(caminho) + " não é um arquivo E57 (sem a assinatura ASTM-E57)");
            if (BitConverter.ToInt64(cab, 40) != Pagina)
                throw new InvalidDataException("página de " + BitConverter.ToInt64(cab, 40) + " bytes: só 1024 é do padrão");
            var xml = new byte[BitConverter.ToInt64(cab, 32)];
            Ler(BitConverter.ToInt64(cab, 24), xml, 0, xml.Length);
            Raiz = XDocument.Parse(Encoding.UTF8.GetString(xml)).Root;
        }

        public void Dispose() => _f.Dispose();

        // Deslocamentos físicos (no disco) e lógicos (sem os CRCs) de um mesmo byte.
        static long Logico(long fisico) => fisico / Pagina * Util + fisico % Pagina;
        static long Fisico(long logico) => logico / Util * Pagina + logico % Util;

        /// <summary>Lê <paramref name="n"/> bytes lógicos a partir do deslocamento físico, pulando o CRC de cada página.</summary>
        void Ler(long fisico, byte[] destino, int ini, int n)
        {
            while (n > 0)
            {
                int k = (int)Math.Min(n, Util - fisico % Pagina);
                _f.Position = fisico;
                for (int lidos = 0, r; lidos < k; lidos += r)
                    if ((r = _f.Read(destino, ini + lidos, k - lidos)) == 0) throw new EndOfStreamException("o E57 acaba antes do que o XML diz");
                ini += k; n -= k;
                fisico = Fisico(Logico(fisico) + k);
            }
        }

        public IEnumerable<XElement> Filhos(string vetor) =>
            Raiz.Elements().FirstOrDefault(e => e.Name.LocalName == vetor)?.Elements() ?? Enumerable.Empty<XElement>();

        public static XElement Filho(XElement e, string nome) => e?.Elements().FirstOrDefault(c => c.Name.LocalName == nome);

        public static double Num(XElement e, string nome, double padrao = 0)
        {
            XElement c = Filho(e, nome);
            return c == null || c.Value.Trim() == "" ? padrao : double.Parse(c.Value.Trim(), CultureInfo.InvariantCulture);
        }

        static double Atr(XElement e, string nome, double padrao) =>
            e.Attribute(nome) is XAttribute a ? double.Parse(a.Value, CultureInfo.InvariantCulture) : padrao;

        /// <summary>Os bytes de um nó Blob: seção de 16 bytes de cabeçalho e os dados logo depois.</summary>
        public byte[] Blob(XElement blob)
        {
            long secao = (long)Atr(blob, "fileOffset", 0);
            var dados = new byte[(long)Atr(blob, "length", 0)];
            Ler(Fisico(Logico(secao) + 16), dados, 0, dados.Length);
            return dados;
        }

        /// <summary>Pose (rotação em quatérnio w,x,y,z e translação) de um nó; sem pose, a identidade.</summary>
        public static double[] Pose(XElement e)
        {
            XElement p = Filho(e, "pose"), r = Filho(p, "rotation"), t = Filho(p, "translation");
            return new[] { Num(r, "w", 1), Num(r, "x"), Num(r, "y"), Num(r, "z"), Num(t, "x"), Num(t, "y"), Num(t, "z") };
        }

        /// <summary>Aplica a pose: rotação pelo quatérnio e depois a translação.</summary>
        public static void Transformar(double[] pose, double x, double y, double z, out double X, out double Y, out double Z)
        {
            double w = pose[0], a = pose[1], b = pose[2], c = pose[3];
            X = (1 - 2 * (b * b + c * c)) * x + 2 * (a * b - w * c) * y + 2 * (a * c + w * b) * z + pose[4];
            Y = 2 * (a * b + w * c) * x + (1 - 2 * (a * a + c * c)) * y + 2 * (b * c - w * a) * z + pose[5];
            Z = 2 * (a * c - w * b) * x + 2 * (b * c + w * a) * y + (1 - 2 * (a * a + b * b)) * z + pose[6];
        }

        /// <summary>
        /// Lê os registros de um nó CompressedVector. <paramref name="campos"/> nomeia os campos do protótipo
        /// pedidos; cada registro chega a <paramref name="aCada"/> com os valores nessa ordem (NaN para o que falta).
        /// </summary>
        public void Registros(XElement vetor, string[] campos, Action<double[]> aCada)
        {
            long total = (long)Atr(vetor, "recordCount", 0);
            var fluxos = Filho(vetor, "prototype").Elements().Select(c => new Fluxo(c)).ToList();
            int[] onde = campos.Select(n => fluxos.FindIndex(f => f.Nome == n)).ToArray();
            var registro = new double[campos.Length];
            if (total == 0) return;

            // Cabeçalho da seção: id 1, 7 reservados, comprimento lógico, início físico dos pacotes de dados.
            var cab = new byte[32];
            long secao = (long)Atr(vetor, "fileOffset", 0);
            Ler(secao, cab, 0, cab.Length);
            if (cab[0] != 1) throw new InvalidDataException("a seção em " + secao + " não é de vetor comprimido");
            long pos = BitConverter.ToInt64(cab, 16), lidos = 0;
            var pac = new byte[65536];
            while (lidos < total)
            {
                // Todo pacote começa com tipo (0 índice, 1 dados, 2 vazio), flags e comprimento - 1.
                Ler(pos, pac, 0, 4);
                int tam = BitConverter.ToUInt16(pac, 2) + 1;
                Ler(pos, pac, 0, tam);
                if (pac[0] == 1)
                {
                    int n = BitConverter.ToUInt16(pac, 4), ini = 6 + 2 * n;
                    if (n != fluxos.Count) throw new InvalidDataException(n + " bytestreams para " + fluxos.Count + " campos no protótipo");
                    for (int s = 0; s < n; s++)
                    {
                        int len = BitConverter.ToUInt16(pac, 6 + 2 * s);
                        fluxos[s].Acrescentar(pac, ini, len);
                        ini += len;
                    }
                    while (lidos < total && fluxos.All(f => f.Tem))
                    {
                        var valores = fluxos.Select(f => f.Proximo()).ToArray();
                        for (int i = 0; i < onde.Length; i++) registro[i] = onde[i] < 0 ? double.NaN : valores[onde[i]];
                        aCada(registro);
                        lidos++;
                    }
                }
                pos = Fisico(Logico(pos) + tam);
            }
        }

        /// <summary>
        /// Um campo do protótipo e o seu bytestream (codec bitpack): Float de 32 ou 64 bits, Integer e
        /// ScaledInteger com (máximo - mínimo) em tantos bits quantos bastam, do bit menos significativo.
        /// </summary>
        sealed class Fluxo
        {
            public readonly string Nome;
            readonly int _bits;
            readonly bool _real;
            readonly long _min;
            readonly double _escala = 1, _desloc;
            byte[] _buf = new byte[0];
            long _bit, _fim;

            public Fluxo(XElement c)
            {
                Nome = c.Name.LocalName;
                string tipo = (string)c.Attribute("type");
                if (tipo == "Float")
                {
                    _real = true;
                    _bits = (string)c.Attribute("precision") == "single" ? 32 : 64;
                    return;
                }
                if (tipo != "Integer" && tipo != "ScaledInteger")
                    throw new NotSupportedException("campo " + Nome + " do tipo " + tipo + " nos pontos");
                _min = c.Attribute("minimum") is XAttribute a ? long.Parse(a.Value, CultureInfo.InvariantCulture) : long.MinValue;
                long max = c.Attribute("maximum") is XAttribute b ? long.Parse(b.Value, CultureInfo.InvariantCulture) : long.MaxValue;
                ulong faixa = unchecked((ulong)(max - _min));
                while (_bits < 64 && faixa >> _bits != 0) _bits++;
                if (tipo == "ScaledInteger") { _escala = Atr(c, "scale", 1); _desloc = Atr(c, "offset", 0); }
            }

            public void Acrescentar(byte[] b, int ini, int n)
            {
                // O que já foi lido sai do buffer; o resto continua no próximo pacote.
                int usados = (int)(_bit >> 3);
                var novo = new byte[_buf.Length - usados + n];
                Array.Copy(_buf, usados, novo, 0, _buf.Length - usados);
                Array.Copy(b, ini, novo, _buf.Length - usados, n);
                _buf = novo;
                _bit &= 7;
                _fim = (long)_buf.Length * 8;
            }

            public bool Tem => _bit + _bits <= _fim;

            public double Proximo()
            {
                ulong v = 0;
                for (int i = 0; i < _bits;)
                {
                    int noByte = (int)(_bit & 7), k = Math.Min(8 - noByte, _bits - i);
                    v |= (ulong)((_buf[_bit >> 3] >> noByte) & ((1 << k) - 1)) << i;
                    i += k; _bit += k;
                }
                if (!_real) return (_min + (long)v) * _escala + _desloc;
                return _bits == 32 ? BitConverter.ToSingle(BitConverter.GetBytes((uint)v), 0) : BitConverter.Int64BitsToDouble((long)v);
            }
        }
    }
}
