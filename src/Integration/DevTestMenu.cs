/*
 * Provides a developer panel, toggled with F6, that drives the add-on's local test hooks and
 * manages a practice target that exists only on this machine. Tick must run every frame for input,
 * cursor handling and the target's distance and progress. Draw must run during Unity's GUI pass to
 * show the window and the on-screen hold prompt. Buttons call into LastChancePlugin and report its
 * true or false result in a status line. With carry simulation on and the player within 4.5 units,
 * holding the configured help key fills the target's progress toward the configured HP goal.
 */
using LastChance.Configuration;
using UnityEngine;

namespace LastChance.Integration
{
    internal static class DevTestMenu
    {
        private static bool _open;
        private static Rect _windowRect = new Rect(24f, 60f, 430f, 500f);
        private static string _status = "Pronto. Entre em uma partida para testar as funções locais.";
        /// <summary>
        /// Cursor state saved by Open and put back by Close.
        /// </summary>
        private static CursorLockMode _previousLockState;
        private static bool _previousCursorVisible;
        private static GameObject _trainingTarget;
        private static TextMesh _trainingTargetLabel;
        private static bool _simulateCarry;
        private static bool _trainingTargetNear;
        /// <summary>
        /// HP counted toward the target's goal, capped at RequiredTransferHp (never below 1).
        /// </summary>
        private static float _trainingProgress;
        /// <summary>
        /// Unscaled time before which the floating label is not rewritten.
        /// </summary>
        private static float _nextTrainingLabelUpdate;
        private static GUIStyle _overlayStyle;

        internal static void Tick()
        {
            if (Input.GetKeyDown(KeyCode.F6)) { if (_open) Close(); else Open(); }
            // While the panel is open, the cursor is unlocked and shown every frame, which
            // overrides any other code that locks it between frames. Escape closes the panel and
            // restores the saved cursor state.
            if (_open) { if (Input.GetKeyDown(KeyCode.Escape)) Close(); else { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; } }
            UpdateTrainingTarget();
        }

        internal static void Draw()
        {
            // GUI.Window returns the possibly dragged rectangle, and storing it keeps the window
            // where the user moved it.
            if (_open) _windowRect = GUI.Window(6743, _windowRect, DrawWindow, "LAST CHANCE | FERRAMENTAS DE TESTE");
            DrawTrainingOverlay();
        }

        private static void DrawWindow(int windowId)
        {
            GUILayout.Label("F6 abre/fecha este painel. O jogo não é pausado.");
            GUILayout.Label("TESTE DO JOGADOR LOCAL (somente partida solo habilitada)");
            // Each status message depends only on the bool returned by the LastChancePlugin call.
            // The false messages name the conditions the panel expects, such as a solo match.
            if (GUILayout.Button("Iniciar nocaute de teste")) _status = LastChancePlugin.DevStartLocalDowned() ? "Nocaute de teste iniciado." : "Não foi possível iniciar. Ative EnableInSinglePlayer e entre em uma partida solo.";
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Adicionar +10 ao resgate")) _status = LastChancePlugin.DevAddReviveProgress(10f) ? "+10 HP adicionados ao progresso do resgate." : "O jogador local precisa estar nocauteado em uma partida solo.";
            if (GUILayout.Button("Adicionar +25 ao resgate")) _status = LastChancePlugin.DevAddReviveProgress(25f) ? "+25 HP adicionados ao progresso do resgate." : "O jogador local precisa estar nocauteado em uma partida solo.";
            GUILayout.EndHorizontal();
            if (GUILayout.Button("Reanimar jogador local imediatamente")) _status = LastChancePlugin.DevReviveLocalImmediately() ? "Reanimação solicitada. O jogo aplicará a recuperação no próximo ciclo." : "O jogador local precisa estar nocauteado em uma partida solo.";
            if (GUILayout.Button("Curar jogador local em +10 HP (quando vivo)")) _status = LastChancePlugin.DevHealLocalPlayer(10) ? "+10 HP aplicados pelo sistema de cura do jogo." : "Para esse botão, o jogador precisa estar vivo em uma partida solo.";
            GUILayout.Space(10f);
            GUILayout.Label("ALVO DE TREINAMENTO (simulação local)");
            if (GUILayout.Button(_trainingTarget == null ? "Criar alvo de treinamento" : "Reposicionar alvo de treinamento")) CreateOrMoveTrainingTarget();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Remover alvo")) RemoveTrainingTarget();
            if (GUILayout.Button("Zerar progresso do alvo")) { _trainingProgress = 0f; _status = "Progresso do alvo de treinamento zerado."; }
            GUILayout.EndHorizontal();
            // The carry toggle is greyed out when there is no target. GUI.enabled is reset right
            // after so the controls below stay clickable.
            GUI.enabled = _trainingTarget != null;
            if (GUILayout.Button(_simulateCarry ? "Simulação de carregamento: LIGADA" : "Simular que está carregando: DESLIGADA")) { _simulateCarry = !_simulateCarry; _status = _simulateCarry ? "Agarre simulado ligado. Aproxime-se do alvo e segure R." : "Agarre simulado desligado."; }
            GUI.enabled = true;
            GUILayout.Label("Com o agarre simulado ligado, aproxime-se do alvo e segure R.");
            GUILayout.Label("O alvo mostra a legenda SEGURE R PARA AJUDAR e acumula até a meta de resgate.");
            GUILayout.Label("Aviso: o alvo é fictício. Não testa a física real de agarrar nem a rede/multiplayer.");
            GUILayout.Space(8f);
            GUILayout.Label("STATUS: " + _status);
            if (GUILayout.Button("Fechar painel (Esc)")) Close();
            // Only the top 24 pixels act as the drag handle, and the large width simply spans the
            // whole window.
            GUI.DragWindow(new Rect(0, 0, 10000, 24));
        }

        private static void Open()
        {
            // Saves the cursor state before changing it, so that Close can restore it.
            _previousLockState = Cursor.lockState; _previousCursorVisible = Cursor.visible; _open = true;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        }
        private static void Close()
        {
            _open = false; Cursor.lockState = _previousLockState; Cursor.visible = _previousCursorVisible;
        }

        private static void CreateOrMoveTrainingTarget()
        {
            // Needs the local avatar. Without one, nothing is created or moved.
            var local = LastChancePlugin.FindCurrentLocalAvatar();
            if (local == null) { _status = "Não encontrei o jogador local. Entre em uma partida antes de criar o alvo."; return; }
            if (_trainingTarget == null)
            {
                _trainingTarget = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                _trainingTarget.name = "LastChance_TrainingTarget_LOCAL_ONLY";
                // The collider is turned off so the capsule does not physically block the player.
                var collider = _trainingTarget.GetComponent<Collider>(); if (collider != null) collider.enabled = false;
                var renderer = _trainingTarget.GetComponent<Renderer>();
                // A MaterialPropertyBlock tints this renderer orange without creating a new
                // material instance.
                if (renderer != null) { var block = new MaterialPropertyBlock(); block.SetColor("_Color", new Color(0.95f, 0.62f, 0.12f, 1f)); renderer.SetPropertyBlock(block); }
                // The label is a child of the capsule, so it moves and is destroyed with it, and
                // it sits 1.35 units above the capsule's centre.
                var label = new GameObject("TrainingTargetLabel"); label.transform.SetParent(_trainingTarget.transform, false); label.transform.localPosition = Vector3.up * 1.35f;
                _trainingTargetLabel = label.AddComponent<TextMesh>(); _trainingTargetLabel.anchor = TextAnchor.LowerCenter; _trainingTargetLabel.alignment = TextAlignment.Center; _trainingTargetLabel.characterSize = 0.075f; _trainingTargetLabel.fontSize = 64; _trainingTargetLabel.color = Color.white;
            }
            // The avatar's facing is flattened onto the ground plane. When it points almost
            // straight up or down (squared length under 0.01), world forward is used so Normalize
            // has a usable vector.
            var forward = local.transform.forward; forward.y = 0f; if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward; forward.Normalize();
            // 2.6 units ahead is inside the 4.5-unit near radius, so the target starts out as
            // near.
            _trainingTarget.transform.position = local.transform.position + forward * 2.6f;
            _trainingTarget.transform.rotation = Quaternion.identity; _trainingTarget.transform.localScale = new Vector3(0.7f, 1f, 0.7f);
            // Zeroing the label timer makes the next Tick rewrite the label right away.
            _trainingProgress = 0f; _trainingTargetNear = true; _nextTrainingLabelUpdate = 0f; UpdateTrainingLabel("ALVO DE TREINAMENTO");
            _status = "Alvo criado a poucos metros à frente. Ative a simulação de carregamento para testar R.";
        }

        /// <summary>
        /// Runs on every Tick even when the panel is closed, so the target keeps tracking distance
        /// and progress.
        /// </summary>
        private static void UpdateTrainingTarget()
        {
            if (_trainingTarget == null) { _trainingTargetNear = false; return; }
            var local = LastChancePlugin.FindCurrentLocalAvatar();
            _trainingTargetNear = local != null && Vector3.Distance(local.transform.position, _trainingTarget.transform.position) <= 4.5f;
            // Turns the label's forward axis away from the main camera every frame, as a text mesh
            // reads from behind its forward axis; facing the camera would show it mirrored.
            if (_trainingTargetLabel != null && Camera.main != null) _trainingTargetLabel.transform.rotation = Quaternion.LookRotation(_trainingTargetLabel.transform.position - Camera.main.transform.position);
            // Only the configured shortcut's main key is checked, so its modifiers are ignored.
            // Progress grows by 10 HP per unscaled second, with each frame's time capped at 0.1 s.
            // With a 50 HP goal the hold takes 5 s, and a 1 s hitch adds 1 HP rather than 10.
            if (_simulateCarry && _trainingTargetNear && Input.GetKey(LastChanceConfig.HelpHoldKey.Value.MainKey))
            { var required = Mathf.Max(1f, LastChanceConfig.RequiredTransferHp.Value); _trainingProgress = Mathf.Min(required, _trainingProgress + 10f * Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.1f)); }
            // Rebuilt at most every 0.15 s, the label shows either the revived message, the hold
            // prompt with current and goal HP, or just the target's name when carry is off.
            if (Time.unscaledTime >= _nextTrainingLabelUpdate)
            { _nextTrainingLabelUpdate = Time.unscaledTime + 0.15f; var required = Mathf.Max(1f, LastChanceConfig.RequiredTransferHp.Value); var text = _trainingProgress >= required ? "ALVO REANIMADO!" : _simulateCarry ? string.Format("SEGURE {0} PARA AJUDAR\n{1:0}/{2:0} HP", LastChanceConfig.HelpHoldKey.Value.MainKey, _trainingProgress, required) : "ALVO DE TREINAMENTO"; UpdateTrainingLabel(text); }
        }

        private static void UpdateTrainingLabel(string text)
        { if (_trainingTargetLabel != null) _trainingTargetLabel.text = text; }

        private static void DrawTrainingOverlay()
        {
            if (_trainingTarget == null || !_simulateCarry || !_trainingTargetNear) return;
            // The style is built lazily because GUI.skin can only be read during the GUI pass.
            if (_overlayStyle == null) { _overlayStyle = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, fontSize = 20, wordWrap = true }; _overlayStyle.normal.textColor = Color.white; }
            var required = Mathf.Max(1f, LastChanceConfig.RequiredTransferHp.Value);
            var overlayText = _trainingProgress >= required ? "ALVO REANIMADO!" : string.Format("SEGURE {0} PARA AJUDAR  |  {1:0}/{2:0} HP", LastChanceConfig.HelpHoldKey.Value.MainKey, _trainingProgress, required);
            // A 560 by 52 box, centred horizontally, with its top 115 pixels above the bottom edge
            // of the screen.
            GUI.Box(new Rect((Screen.width - 560f) * 0.5f, Screen.height - 115f, 560f, 52f), overlayText, _overlayStyle);
        }

        /// <summary>
        /// Also clears the carry toggle and progress, so a new target starts fresh. Destroy takes
        /// effect at the end of the frame, but the references are cleared immediately, and the
        /// child label is destroyed with the capsule.
        /// </summary>
        private static void RemoveTrainingTarget()
        { if (_trainingTarget != null) UnityEngine.Object.Destroy(_trainingTarget); _trainingTarget = null; _trainingTargetLabel = null; _simulateCarry = false; _trainingTargetNear = false; _trainingProgress = 0f; _status = "Alvo de treinamento removido."; }

        /// <summary>
        /// Removes the target and, only if the panel is open, restores the saved cursor state.
        /// </summary>
        internal static void Dispose()
        { RemoveTrainingTarget(); if (_open) Close(); }
    }
}
