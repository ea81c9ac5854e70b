/*
 * Stores a plant's record on a CAD entity as extended data under the application name "GM_PLANTA",
 * one "key=value" ASCII string per field, and reads it back. Gravar registers the application name
 * first, then writes a fixed set of lines plus any optional fields that are set. Ler parses the
 * lines back into a new instance and returns null when the entity has no such data or no species.
 * PorteBloco and CopaBloco are unit sizes that Altura and Copa multiply by the block reference's
 * own scale factors to give the individual's real size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json.Linq;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// A FICHA da planta — o ATRIBUTO REAL (X-Data "GM_PLANTA")
    /// ligado ao registo do bloco dinâmico: é ELA que identifica a
    /// espécie/porte, leva ao catálogo e dimensiona o símbolo ao vivo
    /// (PorteBloco/CopaBloco, gravados no momento da
    /// inserção). Lê só os TRAÇOS do X-Data — nunca toca na
    /// geometria (que pode estar íntegra OU desenhada à mão).
    /// </summary>
    public sealed class FichaPlanta
    {
        /// <summary>
        /// Ler returns a record only when Especie is non-empty, so this is the one field that must
        /// be set before Gravar for the data to read back.
        /// </summary>
        public string Especie, NomeComum, NomeCientifico, Origem;
        public string Municipio, Cadastro;
        /// <summary>UF (2 letras) — do campo "estado" da ficha (o
        /// serviço PostgREST que o Maps consulta a expõe). Dedicado.</summary>
        public string Estado;
        /// <summary>INMB/FZBRS — do campo "ficha_rs". Dedicado.</summary>
        public string FichaRs;
        /// <summary>Família (ROSACEAE, FABACEAE…) derivada da taxonomia.</summary>
        public string Familia;
        /// <summary>Modelo 3D do Maps (.glb/.obj).</summary>
        public string Modelo;
        public string Avisos;
        public long? Fid;
        /// <summary>
        /// Ler keeps this default when the stored data has no "situacao" line.
        /// </summary>
        public string Situacao = "existente";
        /// <summary>Altura REAL (m) deste indivíduo: escala Z do
        /// bloco × PorteBloco.</summary>
        public double Altura(BlockReference br)
            => Math.Abs(br.ScaleFactors.Z) * PorteBloco;
        /// <summary>
        /// Crown uses the X scale only, for example X scale 0.5 with CopaBloco 4 gives 2.
        /// </summary>
        public double Copa(BlockReference br)
            => Math.Abs(br.ScaleFactors.X) * CopaBloco;
        /// <summary>
        /// Ler resets either value to 1.0 when the stored text is missing, unparseable, zero or
        /// negative.
        /// </summary>
        public double PorteBloco = 1.0, CopaBloco = 1.0;

        public const string App = "GM_PLANTA";

        /// <summary>
        /// The database rejects extended data tagged with an unregistered application name, so
        /// Gravar calls this first. The table is opened for read and upgraded only when the name is
        /// absent, so repeated calls add no duplicate record.
        /// </summary>
        private static void GarantirApp(
            Database db, Transaction tr)
        {
            RegAppTable rat = (RegAppTable)tr.GetObject(
                db.RegAppTableId, OpenMode.ForRead);
            if (rat.Has(App)) return;
            rat.UpgradeOpen();
            RegAppTableRecord rec = new RegAppTableRecord();
            rec.Name = App;
            rat.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        // Numérico INVARIANTE — X-Data
        // jamais nasce com vírgula decimal ("0,8").
        private static string Num(double x)
            => x.ToString("0.###",
                System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Grava a ficha como X-Data na entidade.</summary>
        public void Gravar(Entity e, Transaction tr)
        {
            GarantirApp(e.Database, tr);
            // These lines are written even when the field is null, because Corta turns null into
            // "". A null Origem is stored as "origem=" and reads back as an empty string, not
            // null.
            List<string> linhas = new List<string>
            {
                "especie=" + Corta(Especie),
                "nome_comum=" + Corta(NomeComum),
                "nome_cientifico=" + Corta(NomeCientifico),
                "origem=" + Corta(Origem),
                "porte_bloco=" + Num(PorteBloco),
                "copa_bloco=" + Num(CopaBloco),
                "situacao=" + Corta(Situacao)
            };
            if (Fid.HasValue) linhas.Add("fid=" + Fid.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Optional fields are written only when set, so Ler leaves them null on entities that
            // never had them.
            if (!string.IsNullOrEmpty(Municipio))
                linhas.Add("municipio=" + Corta(Municipio));
            if (!string.IsNullOrEmpty(Cadastro))
                linhas.Add("cadastro=" + Corta(Cadastro));
            if (!string.IsNullOrEmpty(Estado))
                linhas.Add("estado=" + Corta(Estado));
            if (!string.IsNullOrEmpty(FichaRs))
                linhas.Add("ficha_rs=" + Corta(FichaRs));
            if (!string.IsNullOrEmpty(Familia))
                linhas.Add("familia=" + Corta(Familia));
            if (!string.IsNullOrEmpty(Modelo))
                linhas.Add("modelo=" + Corta(Modelo));
            if (!string.IsNullOrEmpty(Avisos))
                linhas.Add("avisos=" + Corta(Avisos));

            // The application name must be the first pair so that the strings that follow are
            // filed under "GM_PLANTA".
            List<TypedValue> pares = new List<TypedValue>
            {
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, App)
            };
            // Each line, key included, is cut to 250 characters: "avisos=" plus a 300-character
            // text keeps only the first 243 characters of the text.
            foreach (string l in linhas)
                pares.Add(new TypedValue(
                    (int)DxfCode.ExtendedDataAsciiString,
                    l.Length > 250 ? l.Substring(0, 250) : l));

            // The caller may pass an entity opened for read, and the XData assignment needs write
            // access.
            if (!e.IsWriteEnabled) e.UpgradeOpen();
            using (ResultBuffer rb = new ResultBuffer(pares.ToArray()))
                e.XData = rb;
        }

        public static FichaPlanta Ler(Entity e)
        {
            ResultBuffer rb;
            try { rb = e.GetXDataForApplication(App); }
            catch { rb = null; }   // GetXDataForApplication LANÇA em vez de null
            if (rb == null) return null;
            FichaPlanta f = new FichaPlanta();
            using (rb)
            {
                foreach (TypedValue tv in rb)
                {
                    if (tv.TypeCode != (int)DxfCode.ExtendedDataAsciiString)
                        continue;
                    string linha = tv.Value as string;
                    // Lines are split at the first '=' only, so a value such as "avisos=a=b" keeps
                    // "a=b". Lines with no '=', or one at position 0, are skipped.
                    int igual = linha?.IndexOf('=') ?? -1;
                    if (igual <= 0) continue;
                    string k = linha.Substring(0, igual);
                    string v = linha.Substring(igual + 1);
                    // Unknown keys are ignored, and a repeated key keeps its last value. Numbers
                    // are parsed with the invariant culture to match Num, and a failed "fid" parse
                    // leaves Fid null.
                    if (k == "especie") f.Especie = v;
                    else if (k == "nome_comum") f.NomeComum = v;
                    else if (k == "nome_cientifico") f.NomeCientifico = v;
                    else if (k == "origem") f.Origem = v;
                    else if (k == "municipio") f.Municipio = v;
                    else if (k == "situacao") f.Situacao = v;
                    else if (k == "cadastro") f.Cadastro = v;
                    else if (k == "estado") f.Estado = v;
                    else if (k == "ficha_rs") f.FichaRs = v;
                    else if (k == "familia") f.Familia = v;
                    else if (k == "modelo") f.Modelo = v;
                    else if (k == "avisos") f.Avisos = v;
                    else if (k == "porte_bloco")
                        f.PorteBloco = double.TryParse(v,
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out double x) && x > 0 ? x : 1.0;
                    else if (k == "copa_bloco")
                        f.CopaBloco = double.TryParse(v,
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out double x) && x > 0 ? x : 1.0;
                    else if (k == "fid")
                        f.Fid = long.TryParse(v,
                            System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out long fid) ? fid : null;
                }
            }
            // Because of this check, a record written with a null or empty Especie is treated as
            // absent.
            return string.IsNullOrEmpty(f.Especie) ? null : f;
        }

        /// <summary>
        /// Line breaks become spaces so each value stays on its one "key=value" string.
        /// </summary>
        private static string Corta(string s)
            => (s ?? "").Replace("\r", " ").Replace("\n", " ");
    }
}
