/*
 * Builds and rebuilds the "GEOMUN_TAB" ribbon tab in ZWCAD from a RibbonModelo that depends on the
 * license state and a width level. Iniciar hooks two Idle handlers. AoIdle waits for the ribbon to
 * exist, builds the tab once, starts VigiaLargura with ConferirLargura as its callback, and then
 * unhooks itself. AoIdleLicenca stays hooked and rebuilds the tab whenever the license state
 * differs from the state the tab was built with. Every build goes through Criar, which first
 * removes the old tab, so rebuilds never stack tabs. Criar records the license state in
 * _montadaLiberada and the width level in VigiaLargura.NivelAtual, and both rebuild checks compare
 * against those values.
 */
using System;
using System.Collections.Generic;
using ZwSoft.Windows;
using GalmeRen.VelbeLia.ZWCAD.Entidades;
using GalmeRen.VelbeLia.ZWCAD.Licenciamento;

namespace GalmeRen.VelbeLia.ZWCAD.Ribbon
{
    /// <summary>Monta a aba da faixa de opções "GeoMunicípios". A estrutura (painéis, botões, ordem,
    /// ícones e dicas) vem de RibbonModelo.</summary>
    public static class RibbonBuilder
    {
        /// <summary>
        /// Becomes true only after Criar has succeeded from AoIdle or Forcar. Until then the
        /// license and width rebuilds do nothing.
        /// </summary>
        private static bool _criada;
        /// <summary>
        /// Counts the idle events that passed without a ribbon. Iniciar resets it, so each start
        /// gets a fresh limit.
        /// </summary>
        private static int _tentativas;
        /// <summary>
        /// The license state the current tab was built with. AoIdleLicenca compares it with the
        /// live state.
        /// </summary>
        private static bool _montadaLiberada;
        /// <summary>
        /// Holds the message of the last exception, or the text explaining why no ribbon was found.
        /// </summary>
        public static string UltimoErro { get; private set; }
        public static bool Disponivel => ZwSoft.Windows.ComponentManager.Ribbon != null;
        public static bool Criada => _criada;

        /// <summary>Deve ser chamado no fim do Initialize. Aguarda a UI do ZWCAD estar pronta.</summary>
        public static void Iniciar()
        {
            _tentativas = 0;
            // AoIdle removes itself after its first build or after it gives up. AoIdleLicenca
            // keeps running for the life of the session.
            ZwSoft.ZwCAD.ApplicationServices.Core.Application.Idle += AoIdle;
            ZwSoft.ZwCAD.ApplicationServices.Core.Application.Idle += AoIdleLicenca;

        }

        /// <summary>Monta de novo quando a licença passa a permitir ou deixa de permitir edição,
        /// conferida a cada ociosidade.</summary>
        private static void AoIdleLicenca(object sender, EventArgs e)
        {
            if (!_criada) return;
            // The tab is rebuilt only on a change. For example, if the tab was built with
            // Permitido=false and the license now allows editing, the values differ and Criar
            // runs.
            if (GestorLicenca.Permitido == _montadaLiberada) return;
            try { Criar(); } catch (Exception ex) { UltimoErro = ex.Message; }
        }

        private static void AoIdle(object sender, EventArgs e)
        {
            // Forcar may have built the tab already. In that case this handler only unhooks
            // itself.
            if (_criada) { ZwSoft.ZwCAD.ApplicationServices.Core.Application.Idle -= AoIdle; return; }
            if (ZwSoft.Windows.ComponentManager.Ribbon == null)
            {
                // A ribbon pode chegar várias ociosidades depois do Initialize; tenta de novo até o limite.
                if (++_tentativas < 200) return;
                // This line is reached on the 200th ribbon-less idle, when ++_tentativas becomes
                // 200. The handler then stops polling and reports the problem once.
                ZwSoft.ZwCAD.ApplicationServices.Core.Application.Idle -= AoIdle;
                UltimoErro = "ComponentManager.Ribbon está nulo (interface clássica ativa?)";
                var ed = ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage("\nGeoMunicípios: a faixa de opções não está disponível. Ative a interface \"Desenho 2D e Anotações\" ou use GMCATALOGO.\n");
                return;
            }
            // Unhooking before building means a failed Criar is not retried on every idle. Only
            // GMRIBBON can retry it.
            ZwSoft.ZwCAD.ApplicationServices.Core.Application.Idle -= AoIdle;
            // _criada is set only if Criar does not throw. A failed build therefore leaves the
            // license and width rebuilds inactive.
            try { Criar(); _criada = true; VigiaLargura.Iniciar(() => ZwSoft.ZwCAD.ApplicationServices.Core.Application.MainWindow.Handle, ConferirLargura); }
            catch (Exception ex)
            {
                UltimoErro = ex.Message;
                ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor
                    .WriteMessage($"\nGeoMunicípios: falha ao criar a ribbon ({ex.Message}). Use os comandos GM*.\n");
            }
        }

        /// <summary>Comando GMRIBBON: tenta criar de novo e relata o motivo se continuar não aparecendo.</summary>
        public static void Forcar()
        {
            var ed = ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ZwSoft.Windows.ComponentManager.Ribbon == null)
            {
                ed?.WriteMessage("\nGeoMunicípios: ComponentManager.Ribbon está nulo — a faixa de opções não está ativa.\n");
                return;
            }
            // _criada is cleared first, so an exception from Criar leaves it false. Criar itself
            // removes the existing tab.
            try { _criada = false; Criar(); _criada = true; VigiaLargura.Iniciar(() => ZwSoft.ZwCAD.ApplicationServices.Core.Application.MainWindow.Handle, ConferirLargura); ed?.WriteMessage("\nGeoMunicípios: aba criada na faixa de opções.\n"); }
            catch (Exception ex) { UltimoErro = ex.Message; ed?.WriteMessage($"\nGeoMunicípios: erro ao criar a ribbon — {ex}\n"); }
        }

        /// <summary>Remonta a faixa só quando a largura disponível muda o nível efetivo dela,
        /// mantendo a aba ativa se ela estava ativa.</summary>
        private static void ConferirLargura()
        {
            if (!_criada || ZwSoft.Windows.ComponentManager.Ribbon == null) return;
            // Compares the level computed now with the level Criar last stored. Equal levels mean
            // the layout would not change, so nothing is rebuilt.
            if (VigiaLargura.NivelAgora(GestorLicenca.Permitido, GestorLicenca.Motivo, MedidasFaixa)
                == VigiaLargura.NivelAtual) return;

            // Criar replaces the tab object, so its active state is read now and copied onto the
            // new tab.
            bool ativa = false;
            foreach (RibbonTab t in ZwSoft.Windows.ComponentManager.Ribbon.Tabs)
                if (t.Id == "GEOMUN_TAB" && t.IsActive) ativa = true;
            var nova = Criar();
            if (ativa) nova.IsActive = true;
        }

        private static RibbonTab Criar()
        {
            var faixa = ZwSoft.Windows.ComponentManager.Ribbon;
            var antigas = new List<RibbonTab>();
            // Matching tabs are collected into a list before removal because removing items from
            // Tabs while enumerating it would break the enumeration. Every tab with the id is
            // removed, including duplicates.
            foreach (RibbonTab t in faixa.Tabs) if (t.Id == "GEOMUN_TAB") antigas.Add(t);
            foreach (var t in antigas) faixa.Tabs.Remove(t);

            // Captured here so AoIdleLicenca compares against exactly the state this tab reflects.
            _montadaLiberada = GestorLicenca.Permitido;
            int nivel = VigiaLargura.NivelAgora(_montadaLiberada, GestorLicenca.Motivo, MedidasFaixa);
            var modelo = RibbonModelo.Montar(_montadaLiberada, GestorLicenca.Motivo, nivel);
            // Registra só a troca de nível: uso normal não gera linha.
            if (nivel != VigiaLargura.NivelAtual)
                Diag.M($"Faixa: nivel {VigiaLargura.NivelAtual} -> {nivel} (largura util {VigiaLargura.LarguraUtil():F0} px)");
            // Updated after the log line, so the message can show both the old level and the new
            // one.
            VigiaLargura.NivelAtual = nivel;
            var aba = new RibbonTab { Title = modelo.Titulo, Id = modelo.Id };
            faixa.Tabs.Add(aba);

            foreach (var painel in modelo.Paineis)
            {
                var fonte = Painel(aba, painel);
                foreach (var item in painel.Itens)
                {
                    // A menu item becomes a split button whose subitems are standard-size
                    // horizontal buttons.
                    if (item.EhMenu)
                    {
                        var filhos = new List<RibbonButton>();
                        foreach (var sub in item.Subitens) filhos.Add(BotaoMenu(sub.Texto, sub.Icone, sub.Comando, sub.Dica));
                        var m = Menu(item.Texto, item.Icone, filhos.ToArray());
                        if (painel.SoIcone)
                        {
                            // Só ícone: o nome do menu vai para a dica.
                            m.ShowText = false;
                            // Line breaks in the menu text are flattened to spaces so the tooltip
                            // reads as one line.
                            m.ToolTip = item.Texto.Replace("\n", " ");
                        }
                        fonte.Items.Add(m);
                    }
                    else
                    {
                        // When SoIcone is on, DicaDe puts the button text in front of the tip, so
                        // the name stays visible without a label.
                        var b = Botao(item.Texto, item.Icone, item.Comando, painel.DicaDe(item));
                        if (painel.RecolherEmMenu) b.MinWidth = LarguraMinimaRecolhivel;
                        if (painel.SoIcone) b.ShowText = false;
                        fonte.Items.Add(b);
                    }
                }
            }
            return aba;
        }

        private static RibbonPanelSource Painel(RibbonTab aba, PainelRibbon painel)
        {
            var fonte = new RibbonPanelSource { Title = painel.Titulo };
            aba.Panels.Add(new RibbonPanel { Source = fonte });
            return fonte;
        }

        // Largura mínima dos botões nos painéis com RecolherEmMenu.
        private const double LarguraMinimaRecolhivel = 66.0;

        /// <summary>
        /// FatorTexto is passed to every VigiaLargura.NivelAgora call, in Criar and in
        /// ConferirLargura. Both calls therefore measure the same way.
        /// </summary>
        private static readonly RibbonModelo.Medidas MedidasFaixa = new RibbonModelo.Medidas { FatorTexto = 0.85 };

        private static RibbonButton Botao(string texto, string icone, string comando, string dica)
        {
            // The icon base name gets a size suffix for each image. For example, "mapa" loads
            // "mapa32.png" as the large image and "mapa16.png" as the small one.
            var b = new RibbonButton
            {
                Text = texto, ShowText = true, ShowImage = true, Size = RibbonItemSize.Large,
                // Orientação vertical: ícone grande em cima, texto embaixo.
                Orientation = System.Windows.Controls.Orientation.Vertical,
                LargeImage = Icone(icone + "32.png"),
                Image = Icone(icone + "16.png"),
                ToolTip = dica
            };
            b.CommandParameter = comando;
            // Clicking the button runs the command through ComandoRibbon, which sends the command
            // string to the active drawing.
            b.CommandHandler = new ComandoRibbon(comando);
            return b;
        }

        private static RibbonButton BotaoMenu(string texto, string icone, string comando, string dica)
        {
            var b = new RibbonButton
            {
                Text = texto, ShowText = true, ShowImage = true, Size = RibbonItemSize.Standard,
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                LargeImage = Icone(icone + "32.png"),
                Image = Icone(icone + "16.png"),
                ToolTip = dica
            };
            b.CommandParameter = comando;
            b.CommandHandler = new ComandoRibbon(comando);
            return b;
        }

        private static RibbonSplitButton Menu(string texto, string icone, params RibbonButton[] itens)
        {
            var m = new RibbonSplitButton
            {
                Text = texto, ShowText = true, ShowImage = true, Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                LargeImage = Icone(icone + "32.png"),
                Image = Icone(icone + "16.png"),
                IsSplit = false, IsSynchronizedWithCurrentItem = false
            };
            foreach (var it in itens) m.Items.Add(it);
            return m;
        }

        /// <summary>
        /// The command is always executable, so CanExecuteChanged never fires and its accessors are
        /// left empty.
        /// </summary>
        private sealed class ComandoRibbon : System.Windows.Input.ICommand
        {
            private readonly string _cmd;
            public ComandoRibbon(string cmd) => _cmd = cmd;
            public bool CanExecute(object p) => true;
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public void Execute(object p)
            {
                // The trailing newline makes the command line run the text, and the last argument
                // echoes the command. Nothing happens when no drawing is open.
                ZwSoft.ZwCAD.ApplicationServices.Core.Application.DocumentManager
                    .MdiActiveDocument?.SendStringToExecute(_cmd + "\n", true, false, true);
            }
        }
    }
}
