using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using GalmeRen.VelbeLia.Core.Georef;
using GalmeRen.VelbeLia.Core.Models;

namespace GalmeRen.VelbeLia.ZWCAD.Entidades;

public static class XDataHelper
{
    private const string AppName = "GEOMUN";

    public static void AplicarXData(Transaction tr, Entity ent, Feature f)
    {
        // The RegApp must exist before XData naming it is set on the entity.
        GarantirRegApp(tr, ent.Database, AppName);
        // Replaces all of the entity's XData, not only the GEOMUN part. LerGmlId and LerEtiqueta
        // depend on the order of the string fields.
        ent.XData = new ResultBuffer(
            new TypedValue((int)DxfCode.ExtendedDataRegAppName, AppName),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, f.Municipio),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, f.Camada),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, f.GmlId),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, f.TimestampDownload.ToString("o")),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, f.HashSnapshot));
    }

    public static string LerGmlId(Entity ent)
    {
        ResultBuffer rb = ent.GetXDataForApplication(AppName);
        if (rb == null) return null;
        int idx = 0; string gml = null;
        foreach (TypedValue tv in rb)
        {
            if (tv.TypeCode != (int)DxfCode.ExtendedDataAsciiString) continue;
            idx++;
            // Keeps counting past 3, so later strings are read but ignored.
            if (idx == 3) gml = (string)tv.Value;   // Municipio=1, Camada=2, GmlId=3
        }
        return gml;
    }

    // Lê os três campos textuais de XDATA de uma entidade: Município, Camada e
    // GmlId, nessa ordem, na mesma aplicação GEOMUN.
    // Os índices seguem a ordem em que AplicarXData grava os strings:
    // Municipio=1, Camada=2, GmlId=3 (o TimestampDownload e o HashSnapshot
    // também são strings e vêm depois, mas não são devolvidos).
    public static (string municipio, string camada, string gmlId) LerEtiqueta(Entity ent)
    {
        ResultBuffer rb = ent.GetXDataForApplication(AppName);
        if (rb == null) return (null, null, null);
        var strings = new System.Collections.Generic.List<string>();
        foreach (TypedValue tv in rb)
        {
            if (tv.TypeCode != (int)DxfCode.ExtendedDataAsciiString) continue;
            strings.Add((string)tv.Value);
        }
        string municipio = strings.Count > 0 ? strings[0] : null;
        string camada    = strings.Count > 1 ? strings[1] : null;
        string gmlId     = strings.Count > 2 ? strings[2] : null;
        return (municipio, camada, gmlId);
    }

    // Grava a parametrização de georreferenciamento no dicionário nomeado
    // do documento (NOD), sob uma entrada "GEOMUN_GEOREF" do tipo Xrecord:
    // cinco valores numéricos Real (40) na ordem
    // [0]=OffsetX, [1]=OffsetY, [2]=OffsetZ, [3]=Rotação, [4]=Escala,
    // seguidos do EPSG como inteiro (90) em [5].
    // Se já existir um registro com esse nome, ele é substituído (removido
    // e gravado de novo). Abre sua própria transação curta e a comita.
    public static void GravarGeoref(GeorefTransform t)
    {
        Database db = Application.DocumentManager.MdiActiveDocument.Database;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // NOD is opened for write so the old entry can be removed and the new one added.
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);

            // Monta a Xrecord com os valores na ordem fixa definida acima.
            var xr = new Xrecord
            {
                Data = new ResultBuffer(
                    new TypedValue((int)DxfCode.Real, t.OffsetX),
                    new TypedValue((int)DxfCode.Real, t.OffsetY),
                    new TypedValue((int)DxfCode.Real, t.OffsetZ),
                    new TypedValue((int)DxfCode.Real, t.Rotacao),
                    new TypedValue((int)DxfCode.Real, t.Escala),
                    new TypedValue(90, t.Epsg))   // EPSG do sistema de coordenadas
            };

            // Remove o registro antigo, se existir, antes de regravar.
            if (nod.Contains("GEOMUN_GEOREF"))
                nod.Remove("GEOMUN_GEOREF");

            nod.SetAt("GEOMUN_GEOREF", xr);
            tr.AddNewlyCreatedDBObject(xr, true);
            // Without Commit, disposing the transaction would roll back the new record.
            tr.Commit();
        }
    }

    // Lê a parametrização gravada pelo GravarGeoref, do dicionário nomeado
    // (NOD), na entrada "GEOMUN_GEOREF". Devolve null se a entrada não existir.
    public static GeorefTransform LerGeoref()
    {
        Database db = Application.DocumentManager.MdiActiveDocument.Database;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains("GEOMUN_GEOREF"))
                return null;

            var xr = (Xrecord)tr.GetObject(nod.GetAt("GEOMUN_GEOREF"), OpenMode.ForRead);
            // Assumes at least five Real values in the written order; a shorter or differently
            // typed record throws.
            TypedValue[] tv = xr.Data.AsArray();
            return new GeorefTransform
            {
                OffsetX  = (double)tv[0].Value,
                OffsetY  = (double)tv[1].Value,
                OffsetZ  = (double)tv[2].Value,
                Rotacao  = (double)tv[3].Value,
                Escala   = (double)tv[4].Value,
                Epsg     = tv.Length > 5 ? System.Convert.ToInt32(tv[5].Value) : 31982
            };
        }
    }

    private static void GarantirRegApp(Transaction tr, Database db, string nome)
    {
        var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        if (rat.Has(nome)) return;
        // Promotes the table to write only when the name is missing.
        rat.UpgradeOpen();
        var rec = new RegAppTableRecord { Name = nome };
        rat.Add(rec); tr.AddNewlyCreatedDBObject(rec, true);
    }
}
