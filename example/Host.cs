// The host's part: builds a small scene of the stand-in game, loads the plug-in as BepInEx does
// (a new GameObject with LastChancePlugin added, so the engine calls Awake), and runs frames from
// typed commands. Tests drive this same class.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LastChance.Example
{
    /// <summary>
    /// Wraps one scene and the loader object that carries the plug-in; the teammate fields play the
    /// part of the teammate's own copy of the add-on, which RunFrames applies before and after each
    /// engine frame.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Default frame length, 1/60 s or about 0.0167 s, used by RunFrames and by a "frames"
        /// command that gives no length.
        /// </summary>
        private const float FrameSeconds = 1f / 60f;
        /// <summary>
        /// Object that carries the plug-in component; the "unload" command destroys it.
        /// </summary>
        private GameObject _loader;
        /// <summary>
        /// Created on the first "mode multi" and reused afterwards, so its custom properties
        /// survive later mode changes.
        /// </summary>
        private Player _localPlayer;
        private Player _teammatePlayer;
        /// <summary>
        /// True only after "teammate-grab hold"; while set, every frame republishes the teammate's
        /// help intent.
        /// </summary>
        private bool _teammateHelping;
        /// <summary>
        /// Simulated down state of the teammate: progress collects healed HP until it reaches 50.
        /// </summary>
        private bool _teammateDown;
        private int _teammateProgress;
        /// <summary>
        /// HealthUI label; RunFrames copies the local HP into it before each frame.
        /// </summary>
        private TextMeshProUGUI _healthText;

        /// <summary>
        /// Static engine, network and locale state is cleared first, so nothing from an earlier
        /// Host, such as a room or logged RPCs, carries over into this one.
        /// </summary>
        public Host(string configDir)
        {
            EngineLoop.Reset();
            PhotonNetwork.CurrentRoom = null;
            PhotonNetwork.LocalPlayer = null;
            PhotonNetwork.SentRpcs.Clear();
            LocalizationManager.CurrentLocale = "en";
            // Must come before AddComponent below, because the BaseUnityPlugin constructor opens
            // its GUID-named .cfg file under Paths.ConfigPath.
            Paths.ConfigPath = configDir;
            BuildScene();
            // The scene is built first, so the players, HUD and managers already exist when the
            // plug-in component is added.
            _loader = new GameObject("BepInEx_Manager");
            _loader.AddComponent<LastChancePlugin>();
        }

        /// <summary>
        /// Local is set in BuildScene; Teammate stays null until "teammate" and Enemy until
        /// "enemy".
        /// </summary>
        public PlayerAvatar Local { get; private set; }
        public PlayerAvatar Teammate { get; private set; }
        public Enemy Enemy { get; private set; }

        /// <summary>Runs one command; returns what it prints, or null for quit.</summary>
        public string Execute(string line)
        {
            // A null separator splits on any whitespace, and empty entries are dropped, so
            // repeated spaces are harmless; a blank line gives an empty string rather than null,
            // so only "quit" stops the loop in Program.
            string[] words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return string.Empty;
            // The second word, or null; parse helpers throw on a missing or malformed number, so
            // "hurt" with no amount throws out of Execute instead of returning a message.
            string argument = words.Length > 1 ? words[1] : null;
            switch (words[0].ToLowerInvariant())
            {
                case "quit": return null;
                // "frames" alone runs one frame of 1/60 s; "frames 30 0.5" runs 30 frames of 0.5 s
                // each.
                case "frames": RunFrames(Int(argument ?? "1"), words.Length > 2 ? Float(words[2]) : FrameSeconds); return string.Empty;
                case "status": return Status();
                case "hurt": Local.playerHealth.Hurt(Int(argument), false); return string.Empty;
                case "kill": Local.PlayerDeath(-1); return string.Empty;
                case "heal": Local.playerHealth.HealOther(Int(argument), true); return string.Empty;
                case "press": Input.Press(Key(argument)); return string.Empty;
                case "hold": Input.Hold(Key(argument)); return string.Empty;
                case "release": Input.Release(Key(argument)); return string.Empty;
                // Needs three numbers; with fewer words the array index throws.
                case "move": Local.transform.position = new Vector3(Float(words[1]), Float(words[2]), Float(words[3])); return string.Empty;
                case "mode": return SetMode(argument);
                // Any argument other than "unmodded", including none, adds a teammate that
                // advertises the add-on's version property.
                case "teammate": AddTeammate(argument != "unmodded"); return string.Empty;
                case "teammate-down": return TeammateDown();
                // The teammate's grabber holds the local player's health grab; "off" releases it,
                // and any other argument or none holds.
                case "grab": return Grab(Teammate, Local, argument != "off");
                case "teammate-grab":
                    // Only "hold" starts publishing help intent; a bare "teammate-grab" still
                    // grabs but publishes nothing, and "off" both releases and stops publishing.
                    _teammateHelping = argument == "hold";
                    return Grab(Local, Teammate, argument != "off");
                case "enemy": AddEnemy(); return string.Empty;
                // Passes everything after the command word, spaces included, so "click Revive now"
                // queues "Revive now".
                case "click": GUI.QueueClick(line.Trim().Substring(words[0].Length).Trim()); return string.Empty;
                case "locale": LocalizationManager.CurrentLocale = argument; return string.Empty;
                case "unload": Object.Destroy(_loader); return string.Empty;
                default: return "unknown command: " + words[0];
            }
        }

        /// <summary>
        /// Order within a frame: the help intent is refreshed first, so its deadline is 2.5 s past
        /// the clock as the frame starts. The HUD label then shows HP as of the frame start. A heal
        /// that lands on the downed teammate during the frame is absorbed right after it, before
        /// the next frame begins.
        /// </summary>
        public void RunFrames(int count, float deltaTime = FrameSeconds)
        {
            for (int i = 0; i < count; i++)
            {
                if (_teammateHelping) PublishTeammateHelpIntent();
                _healthText.text = Local.playerHealth.health.ToString(CultureInfo.InvariantCulture);
                EngineLoop.RunFrame(deltaTime);
                if (_teammateDown) AbsorbTeammateHeal();
            }
        }

        /// <summary>
        /// Clears only the engine loop; the Photon statics are reset by the next Host's
        /// constructor.
        /// </summary>
        public void Dispose() => EngineLoop.Reset();

        private void BuildScene()
        {
            // The box is centred at y = -0.5 with a height of 1, so it spans y -1 to 0: a 200 by
            // 200 floor whose top is at ground level.
            var ground = new GameObject("Ground").AddComponent<BoxCollider>();
            ground.center = new Vector3(0f, -0.5f, 0f);
            ground.size = new Vector3(200f, 1f, 200f);
            new GameObject("RunManager").AddComponent<RunManager>();
            new GameObject("InputManager").AddComponent<InputManager>();
            new GameObject("Main Camera").AddComponent<Camera>().transform.position = new Vector3(0f, 1.6f, -4f);

            // Only the HealthUI label is kept and updated each frame; EnergyUI and HealthPackSlot
            // keep their fixed texts.
            var canvas = new GameObject("HUDCanvas", typeof(RectTransform));
            canvas.AddComponent<HUDCanvas>();
            _healthText = AddHudText(canvas.transform, "HealthUI", "100");
            AddHudText(canvas.transform, "EnergyUI", "40");
            var inventory = new GameObject("Inventory", typeof(RectTransform));
            inventory.transform.SetParent(canvas.transform, false);
            AddHudText(inventory.transform, "HealthPackSlot", "1");

            Local = CreatePlayer("Local", true, Vector3.zero, 1001);
        }

        private static TextMeshProUGUI AddHudText(Transform parent, string name, string text)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var label = go.AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        /// <summary>
        /// Every component gets a back-reference to the avatar. The HealthGrab child, 1.5 above the
        /// feet, holds the StaticGrabObject whose playerGrabbing list Grab edits. The Tumble child
        /// has its own Rigidbody, separate from the body.
        /// </summary>
        private static PlayerAvatar CreatePlayer(string name, bool isLocal, Vector3 position, int viewId)
        {
            var go = new GameObject("PlayerAvatar " + name);
            go.transform.position = position;
            var avatar = go.AddComponent<PlayerAvatar>();
            avatar.isLocal = isLocal;
            avatar.playerName = name;
            var body = go.AddComponent<Rigidbody>();
            avatar.playerHealth = go.AddComponent<PlayerHealth>();
            avatar.playerHealth.playerAvatar = avatar;
            // One PhotonView serves both avatar and health. Because PhotonView.Send searches
            // components in children, an RPC sent through it reaches methods on any component of
            // this player, including the child objects.
            avatar.photonView = avatar.playerHealth.photonView = go.AddComponent<PhotonView>();
            avatar.photonView.ViewID = viewId;
            avatar.physGrabber = go.AddComponent<PhysGrabber>();
            avatar.physGrabber.playerAvatar = avatar;
            avatar.physGrabber.isLocal = isLocal;
            avatar.playerAvatarVisuals = go.AddComponent<PlayerAvatarVisuals>();

            var tumbleObject = Child(go.transform, "Tumble", Vector3.zero);
            var physObject = tumbleObject.AddComponent<PhysGrabObject>();
            physObject.rb = tumbleObject.AddComponent<Rigidbody>();
            avatar.tumble = tumbleObject.AddComponent<PlayerTumble>();
            avatar.tumble.playerAvatar = avatar;
            avatar.tumble.physGrabObject = physObject;

            var grabObject = Child(go.transform, "HealthGrab", new Vector3(0f, 1.5f, 0f));
            var grab = grabObject.AddComponent<PlayerHealthGrab>();
            grab.playerAvatar = avatar;
            grab.physCollider = grabObject.AddComponent<CapsuleCollider>();
            grab.staticGrabObject = grabObject.AddComponent<StaticGrabObject>();
            grab.hideTransform = Child(grabObject.transform, "Hide", Vector3.zero).transform;
            grab.followTransform = Child(go.transform, "Head", new Vector3(0f, 1.5f, 0f)).transform;

            // Only the local player gets a PlayerController and sets the static instances, so
            // adding a teammate leaves PlayerController.instance and PlayerAvatar.instance on
            // Local.
            if (!isLocal) return avatar;
            var controller = go.AddComponent<PlayerController>();
            controller.playerAvatarScript = avatar;
            controller.rb = body;
            PlayerController.instance = controller;
            PlayerAvatar.instance = avatar;
            return avatar;
        }

        /// <summary>
        /// SetParent keeps local values, so the given position is relative to the parent; a Head at
        /// (0, 1.5, 0) sits 1.5 above its player.
        /// </summary>
        private static GameObject Child(Transform parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        private string SetMode(string mode)
        {
            // Both flags are set before the mode is checked, so an unknown mode still clears them
            // and leaves any room before returning the usage text.
            RunManager.instance.levelIsMenu = mode == "menu";
            RunManager.instance.levelIsShop = mode == "shop";
            if (mode != "multi")
            {
                PhotonNetwork.CurrentRoom = null;
                return mode == "solo" || mode == "menu" || mode == "shop" ? string.Empty : "modes: solo, shop, menu, multi";
            }
            // Each "mode multi" builds a fresh room with actor 1 as master and adds the teammate
            // if one already exists; a teammate added later joins through AddTeammate instead.
            _localPlayer ??= new Player(1, "Local");
            var room = new Room("Room") { MasterClientId = _localPlayer.ActorNumber };
            room.Players.Add(_localPlayer);
            if (_teammatePlayer != null) room.Players.Add(_teammatePlayer);
            PhotonNetwork.LocalPlayer = _localPlayer;
            PhotonNetwork.CurrentRoom = room;
            Local.photonView.Owner = _localPlayer;
            return string.Empty;
        }

        private void AddTeammate(bool modded)
        {
            // A second "teammate" does nothing, so the teammate keeps its original modded or
            // unmodded state.
            if (Teammate != null) return;
            Teammate = CreatePlayer("Teammate", false, new Vector3(2f, 0f, 0f), 2001);
            _teammatePlayer = new Player(2, "Teammate");
            if (modded) _teammatePlayer.CustomProperties["LastChance.Version"] = "0.2.20";
            Teammate.photonView.Owner = _teammatePlayer;
            // Joins the room only in multi mode; otherwise SetMode adds it when the room is made.
            PhotonNetwork.CurrentRoom?.Players.Add(_teammatePlayer);
        }

        private string TeammateDown()
        {
            if (Teammate == null) return "no teammate";
            // The teammate tumbles at 0 HP, and revive progress restarts at 0 on each call.
            Teammate.tumble.TumbleSet(true, false);
            Teammate.playerHealth.health = 0;
            _teammateDown = true;
            _teammateProgress = 0;
            return string.Empty;
        }

        /// <summary>
        /// What the teammate's own add-on does with a heal that reaches it while it is down: the
        /// health counts as revive progress and its HP stays 0, until 50 revives it with 15 HP.
        /// </summary>
        private void AbsorbTeammateHeal()
        {
            // Example: a heal of 30 sets progress to 30 and puts HP back to 0. A later heal of 25
            // brings progress to 55, which is at least 50, so the teammate rises with 15 HP and
            // the extra 5 is lost. Progress stays 55, but Status stops printing it once the
            // teammate is up.
            int healed = Teammate.playerHealth.health;
            if (healed <= 0) return;
            Teammate.playerHealth.health = 0;
            _teammateProgress += healed;
            if (_teammateProgress < 50) return;
            _teammateDown = false;
            Teammate.playerHealth.health = 15;
            Teammate.tumble.TumbleSet(false, false);
        }

        /// <summary>The helper's grabber takes hold of (or lets go of) the target's health grab.</summary>
        private static string Grab(PlayerAvatar target, PlayerAvatar helper, bool hold)
        {
            if (target == null || helper == null) return "no teammate";
            // Finds the StaticGrabObject on the target's HealthGrab child, including an inactive
            // one.
            List<PhysGrabber> grabbers = target.GetComponentInChildren<StaticGrabObject>(true).playerGrabbing;
            // Removing before adding keeps one entry per grabber, however many times "grab" is
            // repeated; removing an absent grabber does nothing.
            grabbers.Remove(helper.physGrabber);
            if (hold) grabbers.Add(helper.physGrabber);
            return string.Empty;
        }

        /// <summary>What the teammate's own add-on publishes while it holds its help key on the local player.</summary>
        private void PublishTeammateHelpIntent()
        {
            // Does nothing until a teammate exists. At clock time 10 it writes a HelpUntil of
            // 12.5; because this runs every frame while helping, the deadline keeps moving, and
            // after "teammate-grab off" it lapses 2.5 s later.
            if (_teammatePlayer == null) return;
            _teammatePlayer.SetCustomProperties(new Hashtable
            {
                ["LastChance.HelpTargetViewId"] = Local.photonView.ViewID,
                ["LastChance.HelpUntil"] = PhotonNetwork.Time + 2.5,
            });
        }

        private void AddEnemy()
        {
            var go = new GameObject("Enemy");
            // Placed 4 units along z from the player's current position; each call adds another
            // enemy, and Enemy refers to the newest one.
            go.transform.position = Local.transform.position + new Vector3(0f, 0f, 4f);
            go.AddComponent<EnemyVision>();
            go.AddComponent<EnemyOnScreen>();
            Enemy = go.AddComponent<Enemy>();
        }

        private string Status()
        {
            var text = new StringBuilder();
            PlayerHealth health = Local.playerHealth;
            text.AppendLine($"HP: {health.health}");
            text.AppendLine($"max HP: {health.maxHealth}");
            text.AppendLine($"dead: {Local.deadSet}");
            text.AppendLine($"tumbling: {Local.tumble.isTumbling}");
            text.AppendLine($"position: {Local.transform.position}");
            text.AppendLine($"invincible: {health.invincibleTimer.ToString("0.0", CultureInfo.InvariantCulture)}s");
            text.AppendLine($"eyes: {health.eyeOverrideState}");
            InputManager input = InputManager.instance;
            text.AppendLine(FormattableString.Invariant($"movement axes: {input.GetMovementX()} {input.GetMovementY()}; vector {input.GetMovement()}"));
            text.AppendLine($"footsteps: {Local.footsteps}");
            if (Enemy != null)
            {
                var vision = Enemy.GetComponent<EnemyVision>();
                // The vision dictionaries are keyed by the player's position in
                // SemiFunc.PlayerGetAll(), so the same index is used here; a player never seen
                // reads as false and 0.
                int index = SemiFunc.PlayerGetAll().IndexOf(Local);
                vision.VisionTriggered.TryGetValue(index, out bool seen);
                vision.VisionsTriggered.TryGetValue(index, out int count);
                text.AppendLine($"enemy target: {(Enemy.TargetPlayerAvatar == null ? "none" : Enemy.TargetPlayerAvatar.playerName)}");
                text.AppendLine($"enemy vision of player: triggered {seen}, count {count}");
                text.AppendLine($"enemy sees player on screen: {Enemy.GetComponent<EnemyOnScreen>().GetOnScreen(Local)}");
            }
            if (Teammate != null) text.AppendLine($"teammate HP: {Teammate.playerHealth.health}");
            if (_teammateDown) text.AppendLine($"teammate revive progress: {_teammateProgress}/50");
            // PlayerList is empty outside a room, so property lines appear only in multi mode.
            foreach (Player player in PhotonNetwork.PlayerList)
                text.AppendLine($"properties {player.NickName}: {string.Join(", ", player.CustomProperties.Select(p => FormattableString.Invariant($"{p.Key}={p.Value}")))}");
            // Identical "method -> target" strings are grouped, so three sends of the same RPC
            // print once with "x3".
            foreach (IGrouping<string, string> rpc in PhotonNetwork.SentRpcs.GroupBy(r => r))
                text.AppendLine($"rpc sent: {rpc.Key} x{rpc.Count()}");
            text.AppendLine($"cursor: {Cursor.lockState}, visible {Cursor.visible}");
            if (HUDCanvas.instance != null)
            {
                // Only enabled labels with text are listed, and line breaks are shown as " / ".
                foreach (TextMeshProUGUI hud in HUDCanvas.instance.GetComponentsInChildren<TextMeshProUGUI>())
                    if (hud.enabled && hud.text.Length > 0) text.AppendLine($"hud {hud.name}: {hud.text.Replace("\n", " / ")}");
                foreach (Image image in HUDCanvas.instance.GetComponentsInChildren<Image>())
                    if (image.name == "RedVignette" && image.color.a > 0f) text.AppendLine(FormattableString.Invariant($"hud red static: alpha {image.color.a:0.000}"));
            }
            foreach (TextMesh label in Object.FindObjectsOfType<TextMesh>())
                text.AppendLine($"training target at {label.transform.parent.position}: {label.text.Replace("\n", " / ")}");
            foreach (string drawn in GUI.DrawnTexts) text.AppendLine("gui " + drawn);
            // TrimEnd drops the newline after the last line.
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// Invariant culture makes "0.5" parse the same on any system locale; a bad word throws.
        /// </summary>
        private static int Int(string word) => int.Parse(word, CultureInfo.InvariantCulture);
        private static float Float(string word) => float.Parse(word, CultureInfo.InvariantCulture);
        /// <summary>
        /// Case-insensitive, so "space" names KeyCode.Space.
        /// </summary>
        private static KeyCode Key(string word) => (KeyCode)Enum.Parse(typeof(KeyCode), word, true);
    }
}
