/*
 * Stores a plant record for a tree or palm block as extended data (XDATA) on the entity itself,
 * under one registered application name, and reads it back. Gravar turns the fields into
 * "key=value" ASCII strings and replaces the entity's data for that application; Ler parses those
 * strings back into a new FichaPlanta. Gravar needs an open transaction, because it registers the
 * application name in the drawing before writing. Altura and Copa turn the stored multipliers into
 * real sizes using the block's scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZwSoft.ZwCAD.DatabaseServices;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades
{
    /// <summary>
    /// Ficha vegetal de um bloco de árvore/palmeira, guardada como XDATA no
    /// próprio INSERT.
    /// </summary>
    public sealed class FichaPlanta
    {
        /// <summary>
        /// Used both as the XDATA application name and as the RegAppTable record name, so Gravar
        /// and Ler must share it.
        /// </summary>
        public const string App = "GM_PLANTA";

        public string Especie;
        public string NomeComum;
        public string NomeCientifico;
        public string Origem;
        /// <summary>
        /// Ler starts from a new instance, so a record with no "situacao" key comes back as
        /// "existente".
        /// </summary>
        public string Situacao = "existente";
        public string Municipio;
        public string Cadastro;
        public string Estado;
        public string FichaRs;
        /// <summary>
        /// Ler resets this to 1 when the stored text is unreadable or not positive.
        /// </summary>
        public double PorteBloco = 1;
        public double CopaBloco = 1;
        public long? Fid;
        public string Familia;
        public string Modelo;
        public string Avisos;

        /// <summary>
        /// Absolute scale keeps mirrored blocks positive: Z scale -2 with PorteBloco 1.5 gives a
        /// height of 3.
        /// </summary>
        public double Altura(BlockReference br) => Math.Abs(br.ScaleFactors.Z) * PorteBloco;
        public double Copa(BlockReference br) => Math.Abs(br.ScaleFactors.X) * CopaBloco;

        /// <summary>
        /// XDATA must name an application registered in the drawing, so the table is upgraded to
        /// write only when the name is missing.
        /// </summary>
        private static void GarantirApp(Database db, Transaction tr)
        {
            var rats = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (rats.Has(App)) return;
            rats.UpgradeOpen();
            var r = new RegAppTableRecord { Name = App };
            rats.Add(r);
            tr.AddNewlyCreatedDBObject(r, true);
        }

        /// <summary>
        /// Invariant culture with at most three decimals, so 1.23456 is written as "1.235" whatever
        /// the machine locale.
        /// </summary>
        private static string Num(double x) => x.ToString("0.###", CultureInfo.InvariantCulture);
        /// <summary>
        /// Null becomes empty and line breaks become spaces; an '=' inside a value is kept, since
        /// Ler splits at the first '='.
        /// </summary>
        private static string Corta(string s) => (s ?? "").Replace("\r", " ").Replace("\n", " ");

        /// <summary>
        /// The seven base keys are always written, even when empty; the others only when they have
        /// a value.
        /// </summary>
        public void Gravar(Entity e, Transaction tr)
        {
            GarantirApp(e.Database, tr);
            var campos = new List<string>
            {
                "especie=" + Corta(Especie),
                "nome_comum=" + Corta(NomeComum),
                "nome_cientifico=" + Corta(NomeCientifico),
                "origem=" + Corta(Origem),
                "porte_bloco=" + Num(PorteBloco),
                "copa_bloco=" + Num(CopaBloco),
                "situacao=" + Corta(Situacao),
            };
            if (Fid.HasValue) campos.Add("fid=" + Fid.Value.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(Municipio)) campos.Add("municipio=" + Corta(Municipio));
            if (!string.IsNullOrEmpty(Cadastro)) campos.Add("cadastro=" + Corta(Cadastro));
            if (!string.IsNullOrEmpty(Estado)) campos.Add("estado=" + Corta(Estado));
            if (!string.IsNullOrEmpty(FichaRs)) campos.Add("ficha_rs=" + Corta(FichaRs));
            if (!string.IsNullOrEmpty(Familia)) campos.Add("familia=" + Corta(Familia));
            if (!string.IsNullOrEmpty(Modelo)) campos.Add("modelo=" + Corta(Modelo));
            if (!string.IsNullOrEmpty(Avisos)) campos.Add("avisos=" + Corta(Avisos));

            // The application name must come first in the buffer, followed by one string per
            // field.
            var vals = new List<TypedValue> { new TypedValue((int)DxfCode.ExtendedDataRegAppName, App) };
            // Each string is cut at 250 characters, key included, so a long value loses its end.
            foreach (var c in campos)
                vals.Add(new TypedValue(
                    (int)DxfCode.ExtendedDataAsciiString,
                    c.Length > 250 ? c.Substring(0, 250) : c));     // limite 255/string

            // The entity may arrive opened for read, and XData can only be set on an entity opened
            // for write.
            if (!e.IsWriteEnabled) e.UpgradeOpen();
            using (var buf = new ResultBuffer(vals.ToArray()))
                e.XData = buf;
        }

        public static FichaPlanta Ler(Entity e)
        {
            ResultBuffer buf = null;
            // Any failure to read counts as having no record.
            try { buf = e.GetXDataForApplication(App); } catch { buf = null; }
            if (buf == null) return null;
            var f = new FichaPlanta();
            using (buf)
            {
                foreach (TypedValue tv in buf)
                {
                    if (tv.TypeCode != (int)DxfCode.ExtendedDataAsciiString) continue;
                    var s = tv.Value as string;
                    var eq = s?.IndexOf('=') ?? -1;
                    // Skips strings with no '=' or with an empty key.
                    if (eq <= 0) continue;
                    var k = s.Substring(0, eq);
                    var v = s.Substring(eq + 1);
                    switch (k)
                    {
                        case "especie": f.Especie = v; break;
                        case "nome_comum": f.NomeComum = v; break;
                        case "nome_cientifico": f.NomeCientifico = v; break;
                        case "origem": f.Origem = v; break;
                        case "municipio": f.Municipio = v; break;
                        case "situacao": f.Situacao = v; break;
                        case "cadastro": f.Cadastro = v; break;
                        case "estado": f.Estado = v; break;
                        case "ficha_rs": f.FichaRs = v; break;
                        case "familia": f.Familia = v; break;
                        case "modelo": f.Modelo = v; break;
                        case "avisos": f.Avisos = v; break;
                        case "porte_bloco":
                            // "2.5" gives 2.5; "0", "-1" or "abc" give 1.0.
                            f.PorteBloco = double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var pb)
                                           && pb > 0 ? pb : 1.0; break;
                        case "copa_bloco":
                            f.CopaBloco = double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var cb)
                                          && cb > 0 ? cb : 1.0; break;
                        case "fid":
                            // An unreadable fid becomes null, not zero.
                            f.Fid = long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var fid)
                                    ? fid : (long?)null; break;
                    }
                }
            }
            // Without "especie" the data is not treated as a plant record.
            return string.IsNullOrEmpty(f.Especie) ? null : f;
        }
    }
}
