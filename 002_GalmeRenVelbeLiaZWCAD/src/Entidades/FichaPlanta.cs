/*
 * Stores a plant record as extended entity data (XData) under one registered application name and
 * reads it back. Gravar registers the application if needed, turns each field into a "key=value"
 * string and sets these strings on the entity as XData. Ler parses those strings back by key, and
 * keeps the defaults for numbers that are missing or invalid. Both methods must agree on the key
 * names and on the invariant number format. Altura and Copa scale the unit-scale sizes in the
 * record by the block's current scale factors; Math.Abs keeps mirrored blocks positive, so a Z
 * scale of -2 with PorteBloco 3 gives 6.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TD = Teigha.DatabaseServices;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

/// <summary>
/// Ficha da planta gravada nos metadados (XDATA) da entidade: espécie, nome comum, nome
/// científico, origem, porte e copa do bloco na escala 1, situação e dados de cadastro.
/// Altura medida = ScaleFactors.Z × PorteBloco; copa medida = ScaleFactors.X × CopaBloco.
/// </summary>
public sealed class FichaPlanta
{
    /// <summary>Aplicação de XDATA (registrada na RegAppTable).</summary>
    public const string App = "GM_PLANTA";

    public string? Especie;
    public string? NomeComum;
    public string? NomeCientifico;
    public string? Origem;
    /// <summary>Altura do bloco na escala 1.</summary>
    public double PorteBloco = 1.0;
    /// <summary>Copa do bloco na escala 1.</summary>
    public double CopaBloco = 1.0;
    /// <summary>
    /// Municipio and the fields from Fid to Avisos are optional: Gravar writes them only when Fid
    /// has a value or the string is non-empty.
    /// </summary>
    public string? Municipio;
    /// <summary>Situação da planta (padrão: existente).</summary>
    public string Situacao = "existente";
    public long? Fid;
    public string? Cadastro;
    public string? Estado;
    public string? FichaRs;
    public string? Familia;
    public string? Modelo;
    public string? Avisos;

    /// <summary>Altura (metros) a partir da escala atual do bloco.</summary>
    public double Altura(TD.BlockReference br) => Math.Abs(br.ScaleFactors.Z) * PorteBloco;

    /// <summary>Copa/diâmetro (metros) a partir da escala atual do bloco.</summary>
    public double Copa(TD.BlockReference br) => Math.Abs(br.ScaleFactors.X) * CopaBloco;

    // ---------------------------------------------------------------- XDATA

    private static void GarantirApp(TD.Database db, TD.Transaction tr)
    {
        // The table is opened for read and upgraded only when the name is missing, so repeated
        // calls add the record only once.
        var ras = (TD.RegAppTable)tr.GetObject(db.RegAppTableId, TD.OpenMode.ForRead);
        if (ras.Has(App)) return;
        ras.UpgradeOpen();
        var rec = new TD.RegAppTableRecord { Name = App };
        ras.Add(rec);
        tr.AddNewlyCreatedDBObject(rec, true);
    }

    /// <summary>
    /// Uses the invariant culture with at most three decimals, so 2.5 is written as "2.5" on any
    /// machine and 1.23456 as "1.235". Ler parses with the same culture.
    /// </summary>
    private static string Num(double x) => x.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Null becomes empty and line breaks become spaces, so each value stays in one item. An '='
    /// inside a value survives because Ler splits only at the first '='.
    /// </summary>
    private static string Corta(string? s) => (s ?? "").Replace("\r", " ").Replace("\n", " ");

    public void Gravar(TD.Entity e, TD.Transaction tr)
    {
        GarantirApp(e.Database, tr);
        // These seven base items are written even when empty. A record with no species therefore
        // stores "especie=", and Ler returns null for it.
        var itens = new List<string>
        {
            "especie=" + Corta(Especie), "nome_comum=" + Corta(NomeComum),
            "nome_cientifico=" + Corta(NomeCientifico), "origem=" + Corta(Origem),
            "porte_bloco=" + Num(PorteBloco), "copa_bloco=" + Num(CopaBloco),
            "situacao=" + Corta(Situacao)
        };
        // Complementos: só quando presentes.
        if (Fid.HasValue) itens.Add("fid=" + Fid.Value.ToString(CultureInfo.InvariantCulture));
        if (!string.IsNullOrEmpty(Municipio)) itens.Add("municipio=" + Corta(Municipio));
        if (!string.IsNullOrEmpty(Cadastro)) itens.Add("cadastro=" + Corta(Cadastro));
        if (!string.IsNullOrEmpty(Estado)) itens.Add("estado=" + Corta(Estado));
        if (!string.IsNullOrEmpty(FichaRs)) itens.Add("ficha_rs=" + Corta(FichaRs));
        if (!string.IsNullOrEmpty(Familia)) itens.Add("familia=" + Corta(Familia));
        if (!string.IsNullOrEmpty(Modelo)) itens.Add("modelo=" + Corta(Modelo));
        if (!string.IsNullOrEmpty(Avisos)) itens.Add("avisos=" + Corta(Avisos));

        // Group code 1001 with the application name comes first. Each item follows as a 1000
        // string cut to 250 characters, and the "key=" prefix counts toward that limit.
        var tvs = new List<TD.TypedValue> { new(1001, App) };
        foreach (var s in itens)
            tvs.Add(new TD.TypedValue(1000, s.Length > 250 ? s[..250] : s));

        // The entity may have been opened for read, and assigning XData needs write access.
        if (!e.IsWriteEnabled) e.UpgradeOpen();
        using var rb = new TD.ResultBuffer(tvs.ToArray());
        e.XData = rb;
    }

    /// <summary>Lê a ficha gravada na entidade; null se a entidade não tem ficha ou ela não tem espécie.</summary>
    public static FichaPlanta? Ler(TD.Entity e)
    {
        TD.ResultBuffer? rb = null;
        // An exception while reading is treated the same as an entity with no record.
        try { rb = e.GetXDataForApplication(App); } catch { rb = null; }
        if (rb == null) return null;
        var f = new FichaPlanta();
        using (rb)
        {
            foreach (TD.TypedValue tv in rb)
            {
                // Only 1000 strings that have a non-empty key before '=' are used. The 1001
                // application name and items such as "=x" are skipped, and unknown keys fall
                // through the switch.
                if (tv.TypeCode != 1000 || tv.Value is not string s) continue;
                int eq = s.IndexOf('=');
                if (eq <= 0) continue;
                string k = s[..eq], v = s[(eq + 1)..];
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
                    // A size that does not parse, or is zero or negative, falls back to 1.0. A bad
                    // stored value therefore never makes Altura or Copa zero.
                    case "porte_bloco": f.PorteBloco = double.TryParse(v, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double pb) && pb > 0 ? pb : 1.0; break;
                    case "copa_bloco": f.CopaBloco = double.TryParse(v, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double cb) && cb > 0 ? cb : 1.0; break;
                    // An unparsable fid leaves Fid null, as if the item were absent.
                    case "fid": f.Fid = long.TryParse(v, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out long fid) ? fid : null; break;
                }
            }
        }
        // Only the species decides whether the record counts as present.
        return string.IsNullOrEmpty(f.Especie) ? null : f;
    }
}
