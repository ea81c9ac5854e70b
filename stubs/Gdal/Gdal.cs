// Stands in for OSGeo.GDAL.Gdal and the option/enum types of GDAL's C# bindings (gdal_csharp),
// with only the members the host calls; each one calls GDAL's C API in libgdal.so.32.
using System;
using System.Runtime.InteropServices;

namespace OSGeo.GDAL
{
    public enum Access { GA_ReadOnly = 0 }

    /// <summary>Valores do GDALDataType do C.</summary>
    public enum DataType { GDT_Byte = 1 }

    /// <summary>Valores do GDALColorInterp do C.</summary>
    public enum ColorInterp { GCI_RedBand = 3, GCI_GreenBand = 4, GCI_BlueBand = 5, GCI_AlphaBand = 6 }

    /// <summary>Valores do CPLErr do C (0 = sem erro).</summary>
    public enum CPLErr { }

    /// <summary>Bits de GDALOpenEx.</summary>
    public enum GDALOpenFlags { GDAL_OF_VECTOR = 0x04 }

    /// <summary>Opções do gdal_translate, no formato da linha de comando.</summary>
    public class GDALTranslateOptions
    {
        internal IntPtr Handle { get; }

        public GDALTranslateOptions(string[] options)
        {
            using (var argv = new ListaC(options))
                Handle = Nativo.GDALTranslateOptionsNew(argv.Ponteiro, IntPtr.Zero);
            if (Handle == IntPtr.Zero) throw new ApplicationException(Nativo.UltimoErro() ?? "opções do translate inválidas");
        }

        ~GDALTranslateOptions() { Nativo.GDALTranslateOptionsFree(Handle); }
    }

    /// <summary>Opções do ogr2ogr, no formato da linha de comando (nomes soltos = camadas).</summary>
    public class GDALVectorTranslateOptions
    {
        internal IntPtr Handle { get; }

        public GDALVectorTranslateOptions(string[] options)
        {
            using (var argv = new ListaC(options))
                Handle = Nativo.GDALVectorTranslateOptionsNew(argv.Ponteiro, IntPtr.Zero);
            if (Handle == IntPtr.Zero) throw new ApplicationException(Nativo.UltimoErro() ?? "opções do ogr2ogr inválidas");
        }

        ~GDALVectorTranslateOptions() { Nativo.GDALVectorTranslateOptionsFree(Handle); }
    }

    public static class Gdal
    {
        /// <summary>Progresso do GDAL: fração concluída, mensagem e dado do chamador; 0 cancela.</summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int GDALProgressFuncDelegate(double Complete, IntPtr Message, IntPtr Data);

        public static int GetDriverCount() => Nativo.GDALGetDriverCount();

        public static Driver GetDriver(int i) => Driver.De(Nativo.GDALGetDriver(i));

        public static Driver GetDriverByName(string name) => Driver.De(Nativo.GDALGetDriverByName(Nativo.Utf8(name)));

        public static Dataset Open(string utf8_path, Access eAccess) =>
            Dataset.De(Nativo.GDALOpen(Nativo.Utf8(utf8_path), (int)eAccess));

        public static Dataset OpenEx(string utf8_path, uint nOpenFlags, string[] allowed_drivers, string[] open_options, string[] sibling_files)
        {
            using (var drivers = new ListaC(allowed_drivers))
            using (var opcoes = new ListaC(open_options))
            using (var irmaos = new ListaC(sibling_files))
                return Dataset.De(Nativo.GDALOpenEx(Nativo.Utf8(utf8_path), nOpenFlags, drivers.Ponteiro, opcoes.Ponteiro, irmaos.Ponteiro));
        }

        /// <summary>ogr2ogr para um destino novo; null se falhar.</summary>
        public static Dataset wrapper_GDALVectorTranslateDestName(string dest, Dataset srcDS, GDALVectorTranslateOptions options,
            GDALProgressFuncDelegate callback, string callback_data)
        {
            IntPtr dados = callback_data == null ? IntPtr.Zero : Marshal.StringToHGlobalAnsi(callback_data);
            try
            {
                if (callback != null) Nativo.GDALVectorTranslateOptionsSetProgress(options.Handle, callback, dados);
                var h = Nativo.GDALVectorTranslate(Nativo.Utf8(dest), IntPtr.Zero, 1, new[] { srcDS.Handle }, options.Handle, out _);
                GC.KeepAlive(callback);
                GC.KeepAlive(options);
                return Dataset.De(h);
            }
            finally { if (dados != IntPtr.Zero) Marshal.FreeHGlobal(dados); }
        }

        /// <summary>gdal_translate para um destino novo; null se falhar.</summary>
        public static Dataset wrapper_GDALTranslate(string dest, Dataset dataset, GDALTranslateOptions translateOptions,
            GDALProgressFuncDelegate callback, string callback_data)
        {
            IntPtr dados = callback_data == null ? IntPtr.Zero : Marshal.StringToHGlobalAnsi(callback_data);
            try
            {
                if (callback != null) Nativo.GDALTranslateOptionsSetProgress(translateOptions.Handle, callback, dados);
                var h = Nativo.GDALTranslate(Nativo.Utf8(dest), dataset.Handle, translateOptions.Handle, out _);
                GC.KeepAlive(callback);
                GC.KeepAlive(translateOptions);
                return Dataset.De(h);
            }
            finally { if (dados != IntPtr.Zero) Marshal.FreeHGlobal(dados); }
        }

        public static string GetLastErrorMsg() => Nativo.UltimoErro();

        public static string GetDataTypeName(DataType eDataType) => Nativo.Texto(Nativo.GDALGetDataTypeName((int)eDataType));
    }
}
