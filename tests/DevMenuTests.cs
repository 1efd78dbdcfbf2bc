/*
 * These tests drive the F6 developer window through the host's text commands, clicking buttons by
 * caption and reading single lines from the status dump. They check that the window frees the
 * cursor and relocks it on close. They check that its buttons run the downed flow only in a solo
 * match. They also check that the training target can be created, moved to the player and filled
 * by holding R within range, then reset and removed.
 */
using System.Linq;
using Xunit;

namespace LastChance.Tests
{
    public class DevMenuTests
    {
        /// <summary>
        /// Clicks the button with the given caption, runs one frame so the click takes effect, and
        /// returns the status dump.
        /// </summary>
        private static string Click(LastChance.Example.Host host, string caption) =>
            host.Run("click " + caption, "frames 1", "status");

        [Fact]
        public void F6OpensWindowAndEscapeOrCloseButtonRestoresCursor()
        {
            using var host = TestHost.Start(TestHost.Solo);
            // While the window is open the cursor is free and visible; closing it with Escape or
            // with the close button locks and hides it again.
            string status = host.Run("press F6", "frames 1", "status");
            Assert.Equal("LAST CHANCE | FERRAMENTAS DE TESTE", status.Line("gui window"));
            Assert.Equal("None, visible True", status.Line("cursor"));
            status = host.Run("press Escape", "frames 1", "status");
            Assert.Null(status.Line("gui window"));
            Assert.Equal("Locked, visible False", status.Line("cursor"));
            host.Run("press F6", "frames 1");
            status = host.Run("click Fechar", "frames 2", "status");
            Assert.Null(status.Line("gui window"));
            Assert.Equal("Locked, visible False", status.Line("cursor"));
        }

        [Fact]
        public void ButtonsDriveTheLocalTestHooksInSolo()
        {
            using var host = TestHost.Start(TestHost.Solo);
            host.Run("press F6", "frames 1");
            string status = Click(host, "Iniciar");
            // Starting the test knockout drops HP to 0 at once.
            Assert.Equal("0", status.Line("HP"));
            Assert.Equal("Nocaute de teste iniciado.", status.Line("gui label: STATUS"));
            Click(host, "Adicionar +10");
            Click(host, "Adicionar +25");
            // Healing is refused while downed, yet the +10 and +25 clicks before it show as 35/50
            // progress.
            status = Click(host, "Curar");
            Assert.Equal("Para esse botão, o jogador precisa estar vivo em uma partida solo.", status.Line("gui label: STATUS"));
            Assert.Equal("REVIVE PROGRESS  35/50 HP", host.Run("frames 10", "status").Line("hud DownedProgress"));
            // The revive click leaves HP at 0 in its own frame and gives the 15 HP revive health
            // one frame later; healing then adds 10, reaching 25.
            status = Click(host, "Reanimar");
            Assert.Equal("0", status.Line("HP"));
            Assert.Equal("15", host.Run("frames 1", "status").Line("HP"));
            status = Click(host, "Curar");
            Assert.Equal("25", status.Line("HP"));
            Assert.Equal("+10 HP aplicados pelo sistema de cura do jogo.", status.Line("gui label: STATUS"));
        }

        [Fact]
        public void ButtonsRefuseOutsideSolo()
        {
            using var host = TestHost.Start(TestHost.Solo);
            // With a teammate present in multiplayer mode, every button refuses, and HP stays at
            // the full 100.
            host.Run("teammate", "mode multi", "press F6", "frames 1");
            Assert.StartsWith("Não foi possível iniciar.", Click(host, "Iniciar").Line("gui label: STATUS"));
            Assert.Equal("O jogador local precisa estar nocauteado em uma partida solo.", Click(host, "Adicionar +10").Line("gui label: STATUS"));
            Assert.Equal("Para esse botão, o jogador precisa estar vivo em uma partida solo.", Click(host, "Curar").Line("gui label: STATUS"));
            Assert.Equal("100", host.Status().Line("HP"));
        }

        [Fact]
        public void TrainingTargetIsCreatedMovedResetAndRemoved()
        {
            using var host = TestHost.Start(TestHost.Solo);
            string status = host.Run("press F6", "frames 1", "status");
            // The carrying toggle stays disabled until a target exists.
            Assert.Contains("gui button (disabled): Simular que está carregando: DESLIGADA", status);
            // The target appears at z 2.6 from the player at the origin; after the player moves 10
            // on x, repositioning keeps the same offset.
            Assert.Equal("ALVO DE TREINAMENTO", Click(host, "Criar").Line("training target at (0.00, 0.00, 2.60)"));
            host.Run("move 10 0 0");
            Assert.NotNull(Click(host, "Reposicionar").Line("training target at (10.00, 0.00, 2.60)"));
            status = host.Run("click Simular", "frames 2", "status");
            Assert.Contains("gui button: Simulação de carregamento: LIGADA", status);
            // With the toggle on and R held, 120 frames fill 20 of 50 HP; the next 240 frames
            // finish the revive, shown both over the target and in the GUI box.
            status = host.Run("hold R", "frames 120", "status");
            Assert.StartsWith("SEGURE R PARA AJUDAR / ", status.Line("training target at (10.00, 0.00, 2.60)"));
            Assert.Equal("SEGURE R PARA AJUDAR  |  20/50 HP", status.Line("gui box"));
            status = host.Run("frames 240", "status");
            Assert.Equal("ALVO REANIMADO!", status.Line("training target at (10.00, 0.00, 2.60)"));
            Assert.Equal("ALVO REANIMADO!", status.Line("gui box"));
            // Releasing R and resetting puts progress back to 0/50.
            status = host.Run("release R", "click Zerar", "frames 20", "status");
            Assert.Equal("SEGURE R PARA AJUDAR / 0/50 HP", status.Line("training target at (10.00, 0.00, 2.60)"));
            status = Click(host, "Remover");
            Assert.DoesNotContain("training target", status);
            Assert.Null(status.Line("gui box"));
        }

        [Fact]
        public void TrainingTargetFillsOnlyNearby()
        {
            using var host = TestHost.Start(TestHost.Solo);
            // The player at z -5 stands 7.6 units from the target at z 2.6, so 120 frames of
            // holding R add nothing and show no GUI box.
            host.Run("press F6", "frames 1", "click Criar", "frames 1", "click Simular", "frames 1", "move 0 0 -5", "hold R");
            string status = host.Run("frames 120", "status");
            Assert.Equal("SEGURE R PARA AJUDAR / 0/50 HP", status.Line("training target at (0.00, 0.00, 2.60)"));
            Assert.Null(status.Line("gui box"));
        }
    }
}
