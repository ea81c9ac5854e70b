using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.AutoCAD.Windows;

namespace GalmeRen.VelbeLia.ZWCAD.Ribbon
{
    /// A aba do GeoMunicípios na faixa de opções do AutoCAD.
    ///
    /// A descrição das abas, painéis e botões vem de <see cref="RibbonModelo"/>.
    /// Este lado só monta os controles do AutoCAD a partir do modelo.
    public static partial class RibbonBuilder
    {
        private static bool _criada;
        private static int _tentativas;
        /// <summary>
        /// Width given to every button in a panel that collapses into a menu.
        /// </summary>
        private const double LarguraMinimaRecolhivel = 66d;
        /// <summary>Por que a aba não foi criada, quando não foi.</summary>
        public static string? UltimoErro { get; private set; }

        /// A faixa de opções do AutoCAD nem sempre está montada quando o plugin carrega
        /// (com determinadas combinações de barras e painéis o objeto chega nulo), por isso
        /// tenta de novo em cada *idle* até conseguir — uma vez só era pouco e a aba simplesmente
        /// não aparecia.
        public static void Iniciar()
        {
            _tentativas = 0;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += AoIdle;
            // Sem licença válida a aba fica (com sua mensagem) e, depois da entrada, monta cheia
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += AoIdleLicenca;
        }

        /// Sem licença válida a aba deve entrar completa depois da entrada — a que já existe
        /// mostra a mensagem de bloqueio, mas só resolve de novo se for recriada.
        private static bool _montadaLiberada;
        private static void AoIdleLicenca(object? sender, EventArgs e)
        {
            // Rebuilds only after the first build and only when the licence state differs from the
            // one the tab was built with; since Criar updates _montadaLiberada, each change
            // triggers a single rebuild.
            if (!_criada || GalmeRen.VelbeLia.ZWCAD.Licenciamento.GestorLicenca.Permitido == _montadaLiberada)
                return;
            try { Criar(); }
            catch (System.Exception ex) { UltimoErro = ex.Message; }
        }

        private static void AoIdle(object? sender, EventArgs e)
        {
            // This handler also runs after Forcar has created the tab; in that case it just
            // unsubscribes.
            if (_criada) { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= AoIdle; return; }
            if (ComponentManager.Ribbon == null)
            {
                // Depois de ~200 idles a faixa está definitivamente ausente (deve ser a interface
                // clássica): para de vigiar e avisa no editor em vez de sumir em silêncio.
                if (++_tentativas < 200) return;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= AoIdle;
                UltimoErro = "ComponentManager.Ribbon está nulo (interface clássica ativa?)";
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?
                    .Editor.WriteMessage(
                        "\nGeoMunicípios: a faixa de opções não está disponível. " +
                        "Ative a interface \"Desenho 2D e Anotações\" ou use GMCATALOGO.\n");
                return;
            }
            // Unsubscribes before creating, so a failing Criar is not retried on every idle.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= AoIdle;
            try
            {
                Criar();
                // Set only after Criar succeeds; if it throws, the width watch is never started.
                _criada = true;
                // A barra não emite nenhum evento quando a janela muda de tamanho: uma vigília
                // percebe a mudança e recria a aba no nível de aperto certo.
                VigiaLargura.Iniciar(() => Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle, ConferirLargura);
            }
            catch (System.Exception ex)
            {
                UltimoErro = ex.Message;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?
                    .Editor.WriteMessage($"\nGeoMunicípios: falha ao criar a ribbon ({ex.Message}). Use os comandos GM*.\n");
            }
        }

        /// Recria a aba se e só se ela estiver no nível errado do aperto para a janela atual.
        private static void ConferirLargura()
        {
            // After a failed Forcar _criada stays false and the watch does nothing.
            if (!_criada || ComponentManager.Ribbon == null) return;
            int agora = VigiaLargura.NivelAgora(
                GalmeRen.VelbeLia.ZWCAD.Licenciamento.GestorLicenca.Permitido,
                GalmeRen.VelbeLia.ZWCAD.Licenciamento.GestorLicenca.Motivo, MedidasFaixa);
            if (agora == VigiaLargura.NivelAtual) return;

            // Remembers whether our tab was the active one, because Criar replaces it and the new
            // tab would otherwise open inactive.
            bool ativa = false;
            foreach (RibbonTab t in ComponentManager.Ribbon.Tabs)
                if (t.Id == "GEOMUN_TAB")
                    if (t.IsActive) ativa = true;

            var nova = Criar();   // Criar atualiza NivelAtual

            if (ativa) nova.IsActive = true;
        }

        public static bool Disponivel => ComponentManager.Ribbon != null;
        public static bool Criada => _criada;

        /// Repete a montagem, para a aba aparecer sem reiniciar o AutoCAD, e avisa o resultado no editor.
        public static void Forcar()
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ComponentManager.Ribbon == null)
            {
                ed?.WriteMessage("\nGeoMunicípios: ComponentManager.Ribbon está nulo — a faixa de opções não está ativa.\n");
                return;
            }
            // _criada is cleared first so a failure in Criar leaves it false; watches for width
            // and licence then skip the tab.
            try { _criada = false; Criar(); _criada = true;
                VigiaLargura.Iniciar(() => Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle, ConferirLargura);
                ed?.WriteMessage("\nGeoMunicípios: aba criada na faixa de opções.\n"); }
            catch (System.Exception ex) { UltimoErro = ex.Message; ed?.WriteMessage($"\nGeoMunicípios: erro ao criar a ribbon — {ex}\n"); }
        }

        /// Medidas usadas para decidir o aperto da aba.
        private static readonly GalmeRen.VelbeLia.ZWCAD.Ribbon.RibbonModelo.Medidas MedidasFaixa =
            new GalmeRen.VelbeLia.ZWCAD.Ribbon.RibbonModelo.Medidas { Fator = 0.86 };

        /// Recria a aba do zero com todos os controles (MinWidth, ícones, partes recolhíveis...).
        private static RibbonTab Criar()
        {
            var ribbon = ComponentManager.Ribbon;

            // Remove TODAS as abas com nosso Id — inclusive duplicatas deixadas por uma
            // tentativa anterior que falhou no meio
            var remover = new System.Collections.Generic.List<RibbonTab>();
            foreach (RibbonTab rt in ribbon.Tabs)
                if (rt.Id == "GEOMUN_TAB") remover.Add(rt);
            // Removal goes through a separate list because the Tabs collection cannot change while
            // it is being iterated.
            foreach (var rt in remover) ribbon.Tabs.Remove(rt);

            // Must be read before the model is built, because AoIdleLicenca compares the licence
            // against this value.
            _montadaLiberada = GalmeRen.VelbeLia.ZWCAD.Licenciamento.GestorLicenca.Permitido;
            // O aperto entra na decisão e vai junto na montagem, para medir já com os botões no formato final
            int nivelAgora = VigiaLargura.NivelAgora(_montadaLiberada, Licenciamento.GestorLicenca.Motivo, MedidasFaixa);
            AbaRibbon modelo = RibbonModelo.Montar(_montadaLiberada, Licenciamento.GestorLicenca.Motivo, nivelAgora);
            // Logged only when the level changes, so rebuilds because of the licence leave no
            // width entry.
            if (nivelAgora != VigiaLargura.NivelAtual)
                GalmeRen.VelbeLia.ZWCAD.Entidades.Diag.M(
                    $"Faixa: nivel {VigiaLargura.NivelAtual} -> {nivelAgora} (largura util {VigiaLargura.LarguraUtil():F0} px)");
            VigiaLargura.NivelAtual = nivelAgora;

            var tab = new RibbonTab { Title = modelo.Titulo, Id = modelo.Id };
            ribbon.Tabs.Add(tab);

            foreach (PainelRibbon painel in modelo.Paineis)
            {
                var source = Painel(tab, painel);
                foreach (ItemRibbon it in painel.Itens)
                {
                    if (it.EhMenu)
                    {
                        var sub = new System.Collections.Generic.List<RibbonButton>();
                        // A menu item always has Subitens (EhMenu), so the ! cannot be null here.
                        foreach (ItemRibbon s in it.Subitens!)
                            sub.Add(BotaoMenu(s.Texto, s.Icone, s.Comando, s.Dica));
                        var menu = Menu(it.Texto, it.Icone, sub.ToArray());
                        if (painel.SoIcone)
                        {
                            menu.ShowText = false;
                            // Without text, the label goes into the tooltip; line breaks become
                            // spaces.
                            menu.ToolTip = it.Texto.Replace("\n", " ");
                        }
                        source.Items.Add(menu);
                    }
                    else
                    {
                        var b = Botao(it.Texto, it.Icone, it.Comando, painel.DicaDe(it));
                        // Only the plain buttons get the minimum width; menus in the same panel
                        // keep their own.
                        if (painel.RecolherEmMenu) b.MinWidth = LarguraMinimaRecolhivel;
                        if (painel.SoIcone) b.ShowText = false;
                        source.Items.Add(b);
                    }
                }
            }
            return tab;
        }

        private class ComandoRibbon : System.Windows.Input.ICommand
        {
            private readonly string _cmd;
            public ComandoRibbon(string cmd) { _cmd = cmd; }
            public bool CanExecute(object? p) => true;
#pragma warning disable CS0067
            public event EventHandler? CanExecuteChanged { add { } remove { } }
#pragma warning restore CS0067
            public void Execute(object? p)
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The trailing newline submits the command; with no active document the click does
                // nothing.
                doc?.SendStringToExecute(_cmd + "\n", true, false, true);
            }
        }


        private static RibbonPanelSource Painel(RibbonTab aba, PainelRibbon painel)
        {
            var source = new RibbonPanelSource { Title = painel.Titulo };
            aba.Panels.Add(new RibbonPanel { Source = source });
            return source;
        }

        private static RibbonButton Botao(string texto, string icone, string comando, string dica)
        {
            var b = new RibbonButton();
            b.Text = texto;
            b.ShowText = true;
            b.ShowImage = true;
            b.Size = RibbonItemSize.Large;
            b.Orientation = System.Windows.Controls.Orientation.Vertical;
            // Each icon name is a base that gets "32.png" and "16.png" appended, so both sizes
            // must exist.
            b.LargeImage = Icone(icone + "32.png");
            b.Image = Icone(icone + "16.png");
            b.ToolTip = dica;
            b.CommandHandler = new ComandoRibbon(comando);
            b.CommandParameter = comando;
            return b;
        }

        /// Botão para dentro de um menu dropdown (ícone pequeno + texto na linha)
        private static RibbonButton BotaoMenu(string texto, string icone, string comando, string dica)
        {
            var b = new RibbonButton();
            b.Text = texto; b.ShowText = true; b.ShowImage = true;
            b.Size = RibbonItemSize.Standard;
            b.Orientation = System.Windows.Controls.Orientation.Horizontal;
            b.LargeImage = Icone(icone + "32.png");
            b.Image = Icone(icone + "16.png");
            b.ToolTip = dica;
            b.CommandHandler = new ComandoRibbon(comando);
            b.CommandParameter = comando;
            return b;
        }

        /// Grande e vertical (ícone acima do texto) com cauda de menu para os subitens dentro.
        private static RibbonSplitButton Menu(string texto, string icone, params RibbonButton[] itens)
        {
            var m = new RibbonSplitButton();
            m.Text = texto;
            m.ShowText = true;
            m.ShowImage = true;
            m.Size = RibbonItemSize.Large;
            m.Orientation = System.Windows.Controls.Orientation.Vertical;
            m.LargeImage = Icone(icone + "32.png");
            m.Image = Icone(icone + "16.png");
            // With IsSplit false, the whole button opens the list instead of running a current
            // item.
            m.IsSplit = false;
            m.IsSynchronizedWithCurrentItem = false;
            foreach (var it in itens) m.Items.Add(it);
            return m;
        }

        private static System.Windows.Media.ImageSource Icone(string arquivo)
        {
            var s = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("GalmeRen.VelbeLia.ZWCAD.Resources." + arquivo);
            // A missing resource gives a button with no image instead of an exception.
            if (s == null) return null;
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = s;
            // OnLoad reads the whole stream during EndInit, and Freeze then lets the image be used
            // from any thread.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
    }
}
