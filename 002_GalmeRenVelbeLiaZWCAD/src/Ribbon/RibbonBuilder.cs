/*
 * Builds and maintains a custom tab on the BricsCAD ribbon. Iniciar hooks two Idle handlers:
 * AoIdle waits up to 200 idle cycles for the ribbon to exist, builds the tab once through Criar
 * and starts VigiaLargura with ConferirLargura as its callback, while AoIdleLicenca rebuilds the
 * tab whenever GestorLicenca.Permitido no longer matches the value the tab was built with. Criar
 * removes any tab with Id GEOMUN_TAB, gets a model from RibbonModelo at the level VigiaLargura
 * computes, and turns its panels and items into buttons and split buttons. Those controls are
 * configured by name through reflection helpers that skip properties that are missing or
 * mismatched. The handlers coordinate through the static fields _criada, _tentativas and
 * _montadaLiberada and through VigiaLargura.NivelAtual.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bricscad.ApplicationServices;
using Bricscad.Windows;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;

namespace GalmeRen.VelbeLia.ZWCAD.Ribbon;

public static class RibbonBuilder
{
    /// <summary>
    /// Ignores its parameter and sends "_" + command + newline to the active document, so
    /// "GMPAINEL" runs as "_GMPAINEL\n". Nothing happens when no document is open. CanExecute is
    /// always true, and CanExecuteChanged has empty accessors, so subscribers are never notified.
    /// </summary>
    private class ComandoRibbon : ICommand
    {
        private readonly string _cmd;
        public ComandoRibbon(string cmd) { _cmd = cmd; }
        public bool CanExecute(object? p) => true;
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public void Execute(object? p)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc != null) doc.SendStringToExecute("_" + _cmd + "\n", true, false, true);
        }
    }
    /// <summary>
    /// Becomes true only after a build succeeds. It gates AoIdleLicenca and ConferirLargura, and
    /// once it is set, AoIdle unsubscribes itself.
    /// </summary>
    private static bool _criada;
    /// <summary>
    /// Counts the idle cycles AoIdle has waited while the ribbon was null. Iniciar resets it.
    /// </summary>
    private static int _tentativas;
    /// <summary>
    /// Holds the message of the last failed build. Nothing in this class clears it after a later
    /// success.
    /// </summary>
    public static string? UltimoErro { get; private set; }

    public static bool Disponivel => Bricscad.Windows.ComponentManager.Ribbon != null;
    public static bool Criada => _criada;

    public static void Iniciar()
    {
        _tentativas = 0;
        // A ribbon do BricsCAD nasce tarde: a aba e criada no Idle.
        Bricscad.ApplicationServices.Application.Idle += AoIdle;
        Bricscad.ApplicationServices.Application.Idle += AoIdleLicenca;
    }

    /// <summary>
    /// Records the GestorLicenca.Permitido value that Criar used, so AoIdleLicenca can detect when
    /// the license state changes.
    /// </summary>
    private static bool _montadaLiberada;

    /// <summary>
    /// Stays subscribed for good and runs on every idle. Because Criar updates _montadaLiberada,
    /// each change in Permitido causes exactly one rebuild. A failed rebuild is recorded only in
    /// UltimoErro.
    /// </summary>
    private static void AoIdleLicenca(object? sender, EventArgs e)
    {
        if (!_criada || GestorLicenca.Permitido == _montadaLiberada) return;
        try { Criar(); }
        catch (System.Exception ex) { UltimoErro = ex.Message; }
    }

    private static void AoIdle(object? sender, EventArgs e)
    {
        if (_criada)
        {
            // The tab already exists, for example because Forcar built it, so this handler only
            // detaches itself.
            Bricscad.ApplicationServices.Application.Idle -= AoIdle;
            return;
        }
        if (Bricscad.Windows.ComponentManager.Ribbon == null)
        {
            // espera ate 200 ciclos de Idle pela faixa de opcoes.
            if (++_tentativas < 200) return;
            // After 200 idle cycles with no ribbon, the handler gives up for good and leaves the
            // user a fallback message.
            Bricscad.ApplicationServices.Application.Idle -= AoIdle;
            UltimoErro = "ComponentManager.Ribbon está nulo (interface clássica ativa?)";
            Ed()?.WriteMessage("\nGeoMunicípios: a faixa de opções não está disponível. Use o comando GMPAINEL (paleta de ferramentas) ou os comandos GM*.\n");
            return;
        }
        // Unsubscribes before building, so a Criar that throws is reported once and not retried on
        // every idle.
        Bricscad.ApplicationServices.Application.Idle -= AoIdle;
        try
        {
            Criar();
            // Set only after Criar returns, so a failed build keeps the license and width handlers
            // inactive.
            _criada = true;
            // acompanha a largura da janela para remontar a aba no nivel certo.
            VigiaLargura.Iniciar(() => Bricscad.ApplicationServices.Application.MainWindow.Handle, ConferirLargura);
        }
        catch (System.Exception ex)
        {
            UltimoErro = ex.Message;
            Ed()?.WriteMessage("\nGeoMunicípios: falha ao criar a ribbon (" + ex.Message + "). Use GMPAINEL ou os comandos GM*.\n");
        }
    }

    /// <summary>
    /// Returns null when no document is active, which is why callers use ?. on it.
    /// </summary>
    private static Bricscad.EditorInput.Editor? Ed()
        => Application.DocumentManager.MdiActiveDocument?.Editor;

    /// <summary>Cria a aba sob demanda, mostrando o resultado (ou o erro) na linha de comando.</summary>
    public static void Forcar()
    {
        var ed = Ed();
        if (Bricscad.Windows.ComponentManager.Ribbon == null)
        {
            ed?.WriteMessage("\nGeoMunicípios: ComponentManager.Ribbon está nulo — a faixa de opções não está ativa. Use GMPAINEL.\n");
            return;
        }
        try
        {
            // Clearing the flag first means a failed build leaves _criada false, which stops
            // AoIdleLicenca and ConferirLargura from acting on a tab that may be gone.
            _criada = false;
            Criar();
            _criada = true;
            VigiaLargura.Iniciar(() => Bricscad.ApplicationServices.Application.MainWindow.Handle, ConferirLargura);
            ed?.WriteMessage("\nGeoMunicípios: aba criada na faixa de opções.\n");
        }
        catch (System.Exception ex)
        {
            UltimoErro = ex.Message;
            Entidades.Diag.M("RibbonBuilder: " + ex);
            ed?.WriteMessage("\nGeoMunicípios: erro ao criar a aba na faixa de opções — " + ex.Message + "\n");
        }
    }

    /// <summary>
    /// Passed to VigiaLargura.NivelAgora both here and in Criar, so both compute a level from the
    /// same measurements.
    /// </summary>
    private static readonly RibbonModelo.Medidas MedidasFaixa = new()
    {
        Fator = 0.96
    };

    /// <summary>Recria a aba no nivel de icone certo para a largura atual e a exibe de novo.</summary>
    private static void ConferirLargura()
    {
        // Rebuilds only when the level computed for the current width differs from the level the
        // tab was last built at.
        if (!_criada || Bricscad.Windows.ComponentManager.Ribbon == null) return;
        if (VigiaLargura.NivelAgora(GestorLicenca.Permitido, GestorLicenca.Motivo, MedidasFaixa)
            == VigiaLargura.NivelAtual) return;

        // Holds whether the existing GEOMUN_TAB is the active tab. Criar discards that tab, so
        // this state must be read first and then applied to the new one.
        bool height = false;
        foreach (Bricscad.Windows.RibbonTab t in Bricscad.Windows.ComponentManager.Ribbon.Tabs)
            if (t.Id == "GEOMUN_TAB" && AbaAtiva(t)) { height = true; }
        var nova = Criar();
        if (height) Definir(nova, "IsActive", true);
    }

    /// <summary>
    /// Returns false when the object has no IsActive property or reading it throws.
    /// </summary>
    private static bool AbaAtiva(object aba)
    {
        // IsActive lido por reflexao; sem ele a aba conta como inativa.
        try
        {
            var p = aba.GetType().GetProperty("IsActive");
            return p != null && (bool)p.GetValue(aba, null)!;
        }
        catch { return false; }
    }

    /// <summary>
    /// Requires a non-null ribbon, and every caller checks for one first. Permission is read once
    /// and reused, so the model, the computed level and _montadaLiberada all agree. The new tab is
    /// returned so ConferirLargura can reactivate it.
    /// </summary>
    private static Bricscad.Windows.RibbonTab Criar()
    {
        var ribbon = Bricscad.Windows.ComponentManager.Ribbon!;
        // Hot reload / recriacao: remove a aba anterior antes de adicionar a nova.
        var antigas = new List<Bricscad.Windows.RibbonTab>();
        // Old tabs are collected first and removed afterwards, because the Tabs collection must
        // not change while it is being enumerated.
        foreach (Bricscad.Windows.RibbonTab t in ribbon.Tabs)
            if (t.Id == "GEOMUN_TAB") antigas.Add(t);
        foreach (var t in antigas) ribbon.Tabs.Remove(t);

        _montadaLiberada = GestorLicenca.Permitido;
        int nivel = VigiaLargura.NivelAgora(_montadaLiberada, GestorLicenca.Motivo, MedidasFaixa);
        var modelo = RibbonModelo.Montar(_montadaLiberada, GestorLicenca.Motivo, nivel);
        if (nivel != VigiaLargura.NivelAtual)
            Entidades.Diag.M($"Faixa: nivel {VigiaLargura.NivelAtual} -> {nivel} (largura util {VigiaLargura.LarguraUtil():F0} px)");
        // Stored so ConferirLargura can later compare the current width's level against the one
        // actually built.
        VigiaLargura.NivelAtual = nivel;
        var tab = new Bricscad.Windows.RibbonTab { Title = modelo.Titulo, Id = modelo.Id };
        ribbon.Tabs.Add(tab);

        foreach (var pm in modelo.Paineis)
        {
            var src = new Bricscad.Windows.RibbonPanelSource { Title = pm.Titulo };
            tab.Panels.Add(new Bricscad.Windows.RibbonPanel { Source = src });
            foreach (var it in pm.Itens)
            {
                if (it.EhMenu)
                {
                    var sub = CriarMenu(it, pm.SoIcone);
                    // If no split button can be made, the menu's subitems go straight into the
                    // panel as small standalone buttons.
                    if (sub != null) src.Items.Add(sub);
                    else foreach (var s in it.Subitens) src.Items.Add(CriarBotao(s, false));
                }
                else
                {
                    var btn = CriarBotao(it, grande: true, soIcone: pm.SoIcone);
                    // Replaces the it.Dica tooltip that CriarBotao set with the panel's own hint
                    // for the item.
                    btn.ToolTip = pm.DicaDe(it);
                    src.Items.Add(btn);
                }
            }
        }
        return tab;
    }

    /// <summary>
    /// Chooses the style from two flags. With grande and soIcone set, the button is Large, Vertical
    /// and LargeWithoutText with its text hidden. With grande false, it is Standard, Horizontal and
    /// SmallWithText. An Icone value of "x" loads "x32.png" and "x16.png", and the button runs
    /// through ComandoRibbon.
    /// </summary>
    private static Bricscad.Windows.RibbonButton CriarBotao(ItemRibbon it, bool grande, bool soIcone = false)
    {
        var b = new Bricscad.Windows.RibbonButton();
        b.Text = it.Texto;
        b.ToolTip = it.Dica;
        b.Id = "GM_" + it.Comando;
        // Icone pequeno (paineis do nivel compacto): some o texto e o botao vira so icone.
        Definir(b, "ShowText", !soIcone);
        Definir(b, "ShowImage", true);
        DefinirEnum(b, "Size", grande ? "Large" : "Standard");
        DefinirEnum(b, "Orientation", grande ? "Vertical" : "Horizontal");
        DefinirEnum(b, "ButtonStyle", grande ? (soIcone ? "LargeWithoutText" : "LargeWithText") : "SmallWithText");
        DefinirImagem(b, "LargeImage", it.Icone + "32.png");
        DefinirImagem(b, "Image", it.Icone + "16.png");
        Definir(b, "CommandParameter", "_" + it.Comando + " ");
        Definir(b, "CommandHandler", new ComandoRibbon(it.Comando));
        return b;
    }

    // Botao com seta (split) com subitens que executam o comando.
    private static Bricscad.Windows.RibbonItem? CriarMenu(ItemRibbon it, bool soIcone = false)
    {
        try
        {
            // Looks up the split button type by name in the same assembly as RibbonButton. This
            // returns null when the type is absent, when Items cannot be read as an IList, or when
            // anything throws, and Criar then falls back to plain buttons.
            var tSplit = typeof(Bricscad.Windows.RibbonButton).Assembly.GetType("Bricscad.Windows.RibbonSplitButton");
            if (tSplit == null) return null;
            object? split = Activator.CreateInstance(tSplit);
            Definir(split, "Text", it.Texto);
            Definir(split, "ShowText", !soIcone);
            // The tooltip is set only in icon-only mode, with line breaks turned into spaces, so
            // "Abrir\nMapa" becomes "Abrir Mapa".
            if (soIcone) Definir(split, "ToolTip", it.Texto.Replace("\n", " "));
            Definir(split, "ShowImage", true);
            DefinirEnum(split, "Size", "Large"); DefinirEnum(split, "Orientation", "Vertical");
            DefinirImagem(split, "LargeImage", it.Icone + "32.png");
            DefinirImagem(split, "Image", it.Icone + "16.png");
            Definir(split, "IsSplit", false); Definir(split, "IsSynchronizedWithCurrentItem", false);
            DefinirEnum(split, "Behavior", "DropDownNoFollow");
            DefinirEnum(split, "ButtonStyle", soIcone ? "LargeWithoutText" : "LargeWithText");
            // Items so tem get; os subitens entram direto na lista.
            var itensProp = tSplit.GetProperty("Items");
            var itens = itensProp?.GetValue(split, null) as System.Collections.IList;
            if (itens == null) return null;
            foreach (var s in it.Subitens) itens.Add(CriarBotao(s, false));
            // The `as` cast yields null when the created object is not a RibbonItem, which also
            // triggers the fallback in Criar.
            var result = split as Bricscad.Windows.RibbonItem;
            return result;
        }
        catch { return null; }
    }

    // Reflexao tolerante a versao de API (nomes de propriedade variam entre versoes).
    private static void Definir(object? alvo, string nome, object? valor)
    {
        try
        {
            var p = alvo?.GetType().GetProperty(nome, BindingFlags.Public | BindingFlags.Instance);
            if (p == null || !p.CanWrite || valor == null) return;
            if (!p.PropertyType.IsAssignableFrom(valor.GetType())) return;
            p.SetValue(alvo, valor, null);
        }
        catch { }
    }

    /// <summary>
    /// Parses the member name case-insensitively. An unknown member throws inside the try, and the
    /// property keeps its current value.
    /// </summary>
    private static void DefinirEnum(object? alvo, string nome, string membro)
    {
        try
        {
            var p = alvo?.GetType().GetProperty(nome, BindingFlags.Public | BindingFlags.Instance);
            if (p == null || !p.CanWrite || !p.PropertyType.IsEnum) return;
            p.SetValue(alvo, Enum.Parse(p.PropertyType, membro, true), null);
        }
        catch { }
    }

    /// <summary>
    /// Handles two property shapes. A string property receives a path to the icon extracted to
    /// disk, and ExternalImage is then set to true even if extraction returned null. An ImageSource
    /// property receives a bitmap loaded from the embedded resource. Properties of any other type
    /// are left untouched.
    /// </summary>
    private static void DefinirImagem(object? alvo, string nome, string recurso)
    {
        try
        {
            var p = alvo?.GetType().GetProperty(nome, BindingFlags.Public | BindingFlags.Instance);
            if (p == null || !p.CanWrite) return;

            if (p.PropertyType == typeof(string)) // LargeImage desta versao e caminho (string)
            {
                var caminho = ExtrairIcone(recurso);
                if (caminho != null) p.SetValue(alvo, caminho, null);
                // ExternalImage=true: o bitmap e carregado pelo disco.
                var ext = alvo?.GetType().GetProperty("ExternalImage", BindingFlags.Public | BindingFlags.Instance);
                if (ext != null && ext.CanWrite && ext.PropertyType == typeof(bool)) ext.SetValue(alvo, true, null);
                return;
            }
            if (typeof(ImageSource).IsAssignableFrom(p.PropertyType))
            {
                var img = CarregarImagem(recurso);
                if (img != null) p.SetValue(alvo, img, null);
                return;
            }
        }
        catch { }
    }

    /// <summary>
    /// With CacheOption OnLoad, the image is read completely during EndInit, so the stream can be
    /// disposed when the method returns. Freeze makes the bitmap read-only. The method returns null
    /// when the resource is missing.
    /// </summary>
    private static ImageSource? CarregarImagem(string arquivo)
    {
        var asm = Assembly.GetExecutingAssembly();
        using var s = asm.GetManifestResourceStream("GalmeRen.VelbeLia.ZWCAD.Resources." + arquivo);
        if (s == null) return null;
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.StreamSource = s;
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Copies the embedded resource into LocalApplicationData\VelbeLia\icones, overwriting the file
    /// on every call. It returns the file path, or null when the resource is missing or any IO step
    /// throws.
    /// </summary>
    private static string? ExtrairIcone(string arquivo)
    {
        try
        {
            var pasta = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "VelbeLia", "icones");
            Directory.CreateDirectory(pasta);
            var dest = Path.Combine(pasta, arquivo);
            var asm = Assembly.GetExecutingAssembly();
            using var s = asm.GetManifestResourceStream("GalmeRen.VelbeLia.ZWCAD.Resources." + arquivo);
            if (s == null) return null;
            using var fo = File.Create(dest); s.CopyTo(fo);
            return dest;
        }
        catch { return null; }
    }
}
