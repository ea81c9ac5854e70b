/*
 * Stores feature labels as XData on entities under the GEOMUN application name, and stores one
 * drawing-wide georeference as an Xrecord in the named objects dictionary. AplicarXData registers
 * the application name, then attaches a fixed sequence of strings. LerGmlId and LerEtiqueta
 * recover those strings purely by their position. GravarGeoref and LerGeoref each open their own
 * transaction on the active document and share the GEOMUN_GEOREF key and the order of its values.
 */
using Bricscad.ApplicationServices;
using Teigha.DatabaseServices;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;
using ZwApp = Bricscad.ApplicationServices.Application;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

public static class XDataHelper
{
    public static void AplicarXData(Transaction tr, Entity ent, Feature f)
    {
        // The application name must be in the RegApp table before XData that references it is
        // assigned; this registration runs inside the caller's transaction.
        GarantirRegApp(tr, ent.Database, "GEOMUN");
        // The order of the 1000 strings is what LerGmlId and LerEtiqueta depend on: municipality,
        // layer, GmlId, timestamp, hash. The timestamp uses the round-trip "o" format.
        ent.XData = new ResultBuffer(new[]
        {
            new TypedValue(1001, "GEOMUN"),
            new TypedValue(1000, f.Municipio),
            new TypedValue(1000, f.Camada),
            new TypedValue(1000, f.GmlId),
            new TypedValue(1000, f.TimestampDownload.ToString("o")),
            new TypedValue(1000, f.HashSnapshot),
        });
    }

    public static string? LerGmlId(Entity ent)
    {
        var rb = ent.GetXDataForApplication("GEOMUN");
        if (rb == null) return null;
        // Only 1000 codes are counted, so the leading 1001 application name is skipped and the
        // third string counted is the GmlId; with fewer than three strings the method returns
        // null.
        int strings = 0;
        foreach (TypedValue tv in rb)
        {
            if (tv.TypeCode == 1000)
            {
                strings++;
                if (strings == 3) return (string)tv.Value;
            }
        }
        return null;
    }

    /// <summary>Lê a etiqueta canônica (Municipio, Camada, GmlId) de um XData GEOMUN.</summary>
    public static (string? Municipio, string? Camada, string? GmlId) LerEtiqueta(Entity ent)
    {
        var rb = ent.GetXDataForApplication("GEOMUN");
        if (rb == null) return (null, null, null);
        var strs = new List<string>();
        foreach (TypedValue tv in rb)
            if (tv.TypeCode == 1000) strs.Add((string)tv.Value);
        // Each field the buffer does not reach comes back null on its own, so a buffer with two
        // strings gives (Municipio, Camada, null).
        return (strs.Count > 0 ? strs[0] : null,
                strs.Count > 1 ? strs[1] : null,
                strs.Count > 2 ? strs[2] : null);
    }

    // Únicas chamadas diretas à API de registros do DWG em todo o projeto
    public static void GravarGeoref(GeorefTransform t)
    {
        var doc = ZwApp.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            var xrec = new Xrecord();
            xrec.Data = new ResultBuffer(new[]
            {
                new TypedValue(40, t.OffsetX),
                new TypedValue(40, t.OffsetY),
                new TypedValue(40, t.OffsetZ),
                new TypedValue(40, t.Rotacao),
                new TypedValue(40, t.Escala),
                new TypedValue(90, t.Epsg),      // EPSG do desenho (ausente ⇒ 31982)
            });
            // The old entry is removed before SetAt, so the key always holds just the latest
            // georeference.
            if (nod.Contains("GEOMUN_GEOREF")) nod.Remove("GEOMUN_GEOREF");
            nod.SetAt("GEOMUN_GEOREF", xrec);
            tr.AddNewlyCreatedDBObject(xrec, true);
            tr.Commit();
        }
    }

    public static GeorefTransform? LerGeoref()
    {
        var doc = ZwApp.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains("GEOMUN_GEOREF")) return null;
            var xrec = (Xrecord)tr.GetObject(nod.GetAt("GEOMUN_GEOREF"), OpenMode.ForRead);
            // Values are read by position in the order GravarGeoref writes them; a record holding
            // only the five doubles falls back to EPSG 31982.
            var v = xrec.Data.AsArray();
            return new GeorefTransform
            {
                OffsetX = (double)v[0].Value,
                OffsetY = (double)v[1].Value,
                OffsetZ = (double)v[2].Value,
                Rotacao = (double)v[3].Value,
                Escala = (double)v[4].Value,
                Epsg = v.Length > 5 ? Convert.ToInt32(v[5].Value) : 31982,
            };
        }
    }

    private static void GarantirRegApp(Transaction tr, Database db, string nome)
    {
        var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        // The table is opened for write only when the name is missing, so repeat calls leave it
        // unchanged.
        if (rat.Has(nome)) return;
        rat.UpgradeOpen();
        var rec = new RegAppTableRecord { Name = nome };
        rat.Add(rec);
        tr.AddNewlyCreatedDBObject(rec, true);
    }
}
