/*
 * Holds fixed facts about the host CAD and its plugin DLL, two settings read once from environment
 * variables at type load, and a one-time startup routine. Configurar starts diagnostics first,
 * then passes product, name and DLL to the update client, then schedules the button test.
 */
using System;
using GalmeRen.VelbeLia.Core.Api;
using GalmeRen.VelbeLia.ZWCAD.Entidades;

namespace GalmeRen.VelbeLia.ZWCAD
{
    public static class CadInfo
    {
        public const string Nome = "AutoCAD";
        public const string Familia = "autocad";
        public static string Produto => "autocad-net8";
        public const string DllPlugin = "GalmeRen.VelbeLia.AutoCAD.dll";
        public const bool OrtofotoJp2 = true;
        public const string OrtofotoExtensao = ".tif";
        // Pintura da malha: por material ou por vértice. Padrão: CorPorVertice
        // (GM_COR_MALHA=Materiais|CorPorVertice força).
        public enum CorMalha { Materiais, CorPorVertice }
        /// <summary>
        /// Parsing ignores case, so "materiais" selects Materiais; an unset or unrecognised
        /// GM_COR_MALHA falls back to CorPorVertice.
        /// </summary>
        public static readonly CorMalha CorDaMalha =
            Enum.TryParse(Environment.GetEnvironmentVariable("GM_COR_MALHA"), true, out CorMalha cm)
                ? cm : CorMalha.CorPorVertice;
        // Textura no tileset: ligada por padrão; GM_TEXTURA_TILESET com valor
        // diferente de "1" desliga.
        public static readonly bool TexturaDoTileset =
            Environment.GetEnvironmentVariable("GM_TEXTURA_TILESET") is string tt &&
            tt.Length > 0 ? tt == "1" : true;
        /// <summary>
        /// The flag is set before any setup call runs, so a second call to Configurar returns at
        /// once, even if the first one threw partway through.
        /// </summary>
        private static bool _config;

        public static void Configurar()
        {
            if (_config) return;
            _config = true;
            Diag.Iniciar();
            AtualizacaoClient.Configurar(Produto, Nome, DllPlugin);
            Comandos.AgendarTesteBotoes();
        }
    }
}
