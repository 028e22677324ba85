/*
 * Runs a GTA V challenge script: standing inside a small circle at chiliadPosition for a set
 * number of seconds counts a win, reports it to the server and teleports the player to
 * airportPosition. Around that challenge it adds bonus multipliers, prison and arena stays,
 * stacking invincibility, queued dances, a fuel gauge and an on-screen HUD. These can be triggered
 * by key presses, by the in-game menu's events, or by actions pulled from a local webhook server.
 * All state lives in Main's fields: handlers only change fields and send blocking HTTP GETs, and
 * OnTick advances timers, enforces positions and draws every frame. Startup order matters:
 * configuration loads first, then the token file, then the licence check. Its answer ("0", "1" or
 * "error") gates features and fixes timings for the rest of the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace ChiliadTimerScript
{
    /// <summary>
    /// The runtime creates this Script subclass and raises Tick each frame and KeyDown on key
    /// presses; the constructor connects both, and StopScript disconnects them.
    /// </summary>
    public class Main : Script
    {
        /// <summary>
        /// Radius in metres around chiliadPosition within which the challenge runs. OnTick compares
        /// the straight 3D distance, so a player 2.6 m from the point cancels a running challenge.
        /// </summary>
        private const float circleRadius = 2.5f;
        /// <summary>
        /// Challenge length in seconds, set by ApplyLicenseRestrictions: fixed at 20 for licence
        /// "0", otherwise taken from the configured TimerSeconds.
        /// </summary>
        private int timerSeconds;
        /// <summary>
        /// Relative paths resolve against the process working directory, not against the script's
        /// own folder.
        /// </summary>
        private const string tokenFilePath = "./Scripts/GarsaLorToken.txt";
        private const string configFilePath = "./Scripts/GarsaLorConfig.txt";
        /// <summary>
        /// Each URL constant supplies only its path and query, because ToServerUrl swaps the scheme
        /// and host for the configured ServerUrl before sending. Callers append the token directly,
        /// or a number followed by "&amp;token=", so these strings must keep ending with the query
        /// key that is being filled.
        /// </summary>
        private const string addWinUrl = "https://garsalor.example/addwinv2.php?win=1&token=";
        private const string bonusStartUrl = "https://garsalor.example/incrementbonus_gta_test.php?bonus=";
        private const string bonusEndUrl = "https://garsalor.example/bonus.php?bonus=1&token=";
        private const string objectifUrl = "https://garsalor.example/setmaxwin.php?maxwin=";
        private const string winUrl = "https://garsalor.example/addwinv2.php?win=";
        private const string zeroWinUrl = "https://garsalor.example/gestion/zerowin.php?token=";
        private const string licenceUrl = "https://garsalor.example/gestion/getlicence.php?token=";
        private const string versionCheckUrl = "https://garsalor.example/update/gta_version.txt";
        public const string REMOVE_WIN_URL = "https://garsalor.example/removewin.php?&token=";
        private const string resetBonusUrl = "http://garsalor.example/controller/Jeux/GTA/resetbonus.php?token=";
        /// <summary>
        /// CheckVersion compares this for exact string equality with the trimmed text it fetches,
        /// so any difference, including an older remote version, shows the update banner.
        /// </summary>
        private const string SCRIPT_VERSION = "5.0";

        /// <summary>
        /// Set by StartTimer and cleared by CancelTimer or CompleteTimer. While it is set, OnTick
        /// counts remainingTime down once per elapsed real second.
        /// </summary>
        private bool isTimerActive = false;
        private int remainingTime;
        /// <summary>
        /// Centre of the challenge circle, and also the target for the GPS key, the GPS distance
        /// readout and the closer/farther teleports.
        /// </summary>
        private readonly Vector3 chiliadPosition = new Vector3(501.77f, 5602.96f, 798.92f);
        /// <summary>
        /// Landing point after a completed challenge and for an "airport" teleport request.
        /// </summary>
        private readonly Vector3 airportPosition = new Vector3(-1388.6f, -3111.61f, 13.94f);
        /// <summary>
        /// Arena centre. Enemies spawn at random X and Y offsets of up to ±arenaRadius at this
        /// height, and a player who strays beyond arenaRadius is put back here.
        /// </summary>
        private readonly Vector3 arenaPosition = new Vector3(-250f, -2030f, 30f);

        /// <summary>
        /// Prison spawn point. While the player is jailed, OnTick snaps them back here every frame
        /// they are farther than prisonRadius from it.
        /// </summary>
        private readonly Vector3 prisonPosition = new Vector3(1679f, 2512f, 45f);
        private Color mainColor = Color.FromArgb(255, 0, 255, 200);
        private Color bgDockColor = Color.FromArgb(170, 0, 0, 0);
        /// <summary>
        /// Time of the last one-second decrement of remainingTime. StartTimer resets it so the
        /// first decrement comes about one second after entering the circle.
        /// </summary>
        private DateTime lastSecondUpdate;
        private bool isWaypointSet = false;
        /// <summary>
        /// DateTime.MinValue is the "no win yet" marker, which the HUD shows as "00:00" instead of
        /// an elapsed time counted from year one.
        /// </summary>
        private DateTime lastWinTime = DateTime.MinValue;
        private string token = "";
        private string currentVersion = "";
        /// <summary>
        /// Empty until CheckLicence gets an answer. Paid-only features test for "1", so an empty or
        /// unknown status refuses them, while the HUD treats only "0" as the free layout.
        /// </summary>
        private string licenceStatus = "";
        private int deathCount = 0;
        /// <summary>
        /// Current bonus multiplier. A value of 1 means no bonus, and every path that ends a bonus
        /// writes 1 back.
        /// </summary>
        private int currentBonusLevel = 1;
        private bool showUpdateNotification = false;
        private DateTime updateNotificationStartTime;
        private const int updateNotificationDurationSeconds = 10;
        private bool showSupportText = false;
        /// <summary>
        /// Set only by StopScript. Handlers check it because calls can still arrive after the Tick
        /// and KeyDown handlers are detached, for example from the menu delegate or from actions
        /// already queued by the webhook server.
        /// </summary>
        private bool scriptStopped = false;
        private bool isBonusActive = false;
        /// <summary>
        /// Both modes are compared in lower case against "incrementer". Any other value means "set
        /// the level to bonusValeur" for bonusMode, and "restart the duration from now" for
        /// bonusTempsMode.
        /// </summary>
        private string bonusMode = "incrementer";
        private string bonusTempsMode = "incrementer";
        /// <summary>
        /// Step for CalculateNextBonusLevel and CalculatePreviousBonusLevel in increment mode, or
        /// the level itself in set mode.
        /// </summary>
        private int bonusValeur = 2;
        private TimeSpan bonusDuration;
        /// <summary>
        /// Absolute end of the running bonus. OnTick ends the bonus on the first frame at or after
        /// this time, and the HUD counts down to it.
        /// </summary>
        private DateTime bonusEndTime;
        private bool isInPrison = false;
        private DateTime prisonStartTime;
        private Vector3 originalPosition;
        /// <summary>
        /// Seconds added by each prison request; totalPrisonTime holds the running sum for the
        /// current stay and is zeroed on release.
        /// </summary>
        private int prisonDurationSeconds;
        private float prisonRadius = 30f;
        private int totalPrisonTime = 0;
        private readonly float arenaRadius = 50f;
        private bool isInArena = false;
        private DateTime arenaStartTime;
        private Vector3 arenaOriginalPosition;
        /// <summary>
        /// Peds spawned for the current arena. UpdateArena prunes dead or vanished entries each
        /// frame, and EndArena deletes whatever remains.
        /// </summary>
        private List<Ped> arenaEnemies = new List<Ped>();
        /// <summary>
        /// Live enemy count, rewritten each frame by UpdateArena; the arena ends when it reaches
        /// zero. initialPoliciers is the total spawned this stay and is shown as the denominator.
        /// </summary>
        private int nbPoliciers = 0;
        private int initialPoliciers = 0;
        private bool isInvincibilityActive = false;
        private DateTime invincibilityEndTime;
        private int invincibilityDurationSeconds;
        /// <summary>
        /// Each dance gets 10 seconds from its start. danceStartTime anchors a 3-second grace
        /// period before OnTick checks that the animation is still playing.
        /// </summary>
        private DateTime danceEndTime = DateTime.MinValue;
        private DateTime danceStartTime = DateTime.MinValue;
        private bool isDancing = false;
        /// <summary>
        /// Dances waiting to start, capped at 10 by OnDanceRequested. The dance that is currently
        /// playing has already been taken off this count.
        /// </summary>
        private int danceQueue = 0;
        private string currentAnimDict = "";
        private string currentAnimName = "";
        /// <summary>
        /// True during the first 3 seconds of a dance, so OnTick does not treat a still-loading
        /// animation as one that ended early.
        /// </summary>
        private bool justStartedDancing = false;
        /// <summary>
        /// Requests that arrive while the other stay is running. OnPrisonRelease serves
        /// pendingArenaRequest, and EndArena serves pendingPrisonRequest.
        /// </summary>
        private bool pendingPrisonRequest = false;
        private bool pendingArenaRequest = false;

        /// <summary>
        /// Animation dictionaries used for the mp_m_freemode_01 model. They are index-aligned with
        /// maleDanceAnimationNames, so both arrays must keep the same length and order.
        /// </summary>
        private readonly string[] maleDanceAnimations = new string[]
        {
            "anim@amb@nightclub@dancers@crowddance_facedj@",
            "anim@amb@nightclub@dancers@crowddance_groups@",
            "anim@amb@nightclub@mini@dance@dance_solo@male@var_a@",
            "anim@mp_player_intcelebrationmale@the_woogie@",
            "amb@world_human_cheering@male_a",
            "amb@world_human_cheering@male_b",
            "amb@world_human_cheering@male_d",
            "anim@mp_celebration@idles@male"
        };

        /// <summary>
        /// Clip names, each paired with the dictionary at the same index in maleDanceAnimations.
        /// </summary>
        private readonly string[] maleDanceAnimationNames = new string[]
        {
            "mi_dance_facedj_13_v2_male^4",
            "hi_dance_crowd_13_v2_male^1",
            "high_center",
            "the_woogie",
            "base",
            "base",
            "base",
            "celebration_idle_m_b"
        };

        /// <summary>
        /// Dictionaries used for every player model other than mp_m_freemode_01, index-aligned with
        /// femaleDanceAnimationNames.
        /// </summary>
        private readonly string[] femaleDanceAnimations = new string[]
        {
            "anim@amb@nightclub@dancers@crowddance_facedj@",
            "anim@amb@nightclub@dancers@crowddance_groups@",
            "anim@amb@nightclub@mini@dance@dance_solo@female@var_a@",
            "anim@mp_player_intcelebrationfemale@the_woogie@",
            "amb@world_human_cheering@female_c",
            "amb@world_human_cheering@female_d",
            "amb@world_human_partying@female@partying_beer@base",
            "anim@mp_celebration@idles@male"
        };

        /// <summary>
        /// Clip names paired by index with femaleDanceAnimations; StartRandomDance reads both
        /// arrays with one random index.
        /// </summary>
        private readonly string[] femaleDanceAnimationNames = new string[]
        {
            "mi_dance_facedj_13_v2_female^4",
            "hi_dance_crowd_13_v2_female^1",
            "high_center",
            "the_woogie",
            "base",
            "base",
            "base",
            "celebration_idle_m_b"
        };

        private readonly List<Vector3> hospitals = new List<Vector3>
        {
            new Vector3(298.24f, -584.53f, 43.61f),
            new Vector3(-449.67f, -340.05f, 34.50f),
            new Vector3(357.16f, -1416.72f, 32.51f),
            new Vector3(1839.62f, 3672.92f, 34.28f),
            new Vector3(-246.16f, 6332.29f, 32.43f)
        };

        /// <summary>
        /// Vehicle seen at the last CheckVehicleChange, or null when the player was on foot. It is
        /// compared by reference to detect entering, leaving or switching vehicles.
        /// </summary>
        private Vehicle lastVehicle;
        /// <summary>
        /// Debounce stamp: vehicle-change effects fire only when more than 1000 ms have passed
        /// since they last fired.
        /// </summary>
        private DateTime lastVehicleChangeTime = DateTime.MinValue;
        /// <summary>
        /// Together with lastCalculatedDistance and distanceCacheDuration, lets
        /// CalculateGPSDistance return its previous result for 0.03 seconds instead of asking the
        /// game for a route again.
        /// </summary>
        private DateTime lastDistanceUpdate = DateTime.MinValue;
        private float lastCalculatedDistance = 0f;
        private readonly float distanceCacheDuration = 0.03f;

        /// <summary>
        /// Recent speed samples in km/h, oldest first, capped at speedSmoothingWindow entries by
        /// GetPlayerSpeedKmh.
        /// </summary>
        private List<float> speedHistory = new List<float>();
        private readonly int speedSmoothingWindow = 3;

        /// <summary>
        /// Holds the configuration values and key assignments. Load rereads them, and several
        /// fields below are copied from it rather than read live.
        /// </summary>
        private readonly KeyBindings keyBindings = new KeyBindings();
        private GameMenu gameMenu;
        /// <summary>
        /// Screen-space values in the 0–1 range; uiX is the horizontal centre used by most centred
        /// text, and uiY with uiHeight places the simple layouts.
        /// </summary>
        private float uiWidth = 0.25f;
        private float uiHeight = 0.15f;
        private float uiX = 0.5f;
        private float uiY = 0.75f;
        private bool isMenuVisible = false;
        /// <summary>
        /// Slots hold distance, speed and ETA text in that order. DrawGPSDistance draws them every
        /// call but rebuilds them at most once per gpsUpdateInterval seconds.
        /// </summary>
        private string[] cachedGpsData = new string[] { "", "", "" };
        private DateTime lastGpsUpdate = DateTime.MinValue;
        private readonly float gpsUpdateInterval = 0.03f;

        // Système webhook TikTok
        private WebhookServer webhookServer = null;
        /// <summary>
        /// Comments in arrival order, newest at the tail. It holds at most maxDisplayComments
        /// entries, and each is dropped after commentDisplayDuration seconds.
        /// </summary>
        private Queue<TikTokComment> displayComments = new Queue<TikTokComment>();
        private const int maxDisplayComments = 5;
        private const int commentDisplayDuration = 8;

        // Détection de mort
        private bool wasDeadLastTick = false;
        private DateTime lastDeathProcessed = DateTime.MinValue;

        // Système de carburant
        private float currentFuel = 100f;
        /// <summary>
        /// Time of the last fuel deduction. Starting at MinValue makes the first throttle input
        /// deduct fuel at once.
        /// </summary>
        private DateTime lastFuelConsumption = DateTime.MinValue;
        /// <summary>
        /// Throttle readings at or below this value count as idle and burn no fuel.
        /// </summary>
        private const float throttleThreshold = 0.01f;

        /// <summary>
        /// Order matters here. Load must come before ApplyLicenseRestrictions, which reads its
        /// timings. At that point licenceStatus is still empty, so the configured timings apply
        /// until CheckLicence runs ApplyLicenseRestrictions again for a known licence. LoadToken
        /// must come before CheckLicence, which skips the request when the token is empty.
        /// </summary>
        public Main()
        {
            // Sets TLS 1.2 process-wide before any HttpWebRequest is created, so the licence,
            // version and later requests all use it.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            
            keyBindings.Load();
            
            ApplyLicenseRestrictions();
            
            // The menu receives a lambda rather than the current string, so it sees licenceStatus
            // as CheckLicence updates it later.
            gameMenu = new GameMenu(keyBindings, () => licenceStatus);
            gameMenu.OnTeleportRequested += OnTeleportRequested;
            gameMenu.OnBonusRequested += OnBonusRequested;
            gameMenu.OnBonusDecrementRequested += OnBonusDecrementRequested;
            gameMenu.OnPrisonRequested += OnPrisonRequested;
            gameMenu.OnConfigChanged += OnConfigChanged;
            gameMenu.OnObjectifSet += OnObjectifSet;
            gameMenu.OnWinSet += OnWinSet;
            gameMenu.OnDeathCountSet += OnDeathCountSet;
            gameMenu.OnGPSSet += () => isWaypointSet = true;
            gameMenu.OnPrisonRelease += OnPrisonRelease;
            gameMenu.OnArenaRequested += OnArenaRequested;
            gameMenu.OnArenaRelease += OnArenaRelease;
            gameMenu.OnInvincibilityRequested += OnInvincibilityRequested;
            gameMenu.OnDanceRequested += OnDanceRequested;
            gameMenu.OnFuelFill += FillFuel;
            gameMenu.OnFuelEmpty += EmptyFuel;
            
            // Both handlers are removed again in StopScript; OnTick and OnKeyDown also check
            // scriptStopped at entry.
            Tick += OnTick;
            KeyDown += OnKeyDown;
            
            LoadToken();
            CheckLicence();
            // CheckVersion runs even after an "error" licence has stopped the script; it only
            // shows notifications and sets the banner fields.
            CheckVersion();
            
            // Bonus settings are copied from the loaded configuration, and the level restarts at
            // 1, meaning no bonus.
            bonusMode = keyBindings.BonusMode;
            bonusTempsMode = keyBindings.BonusTempsMode;
            bonusValeur = keyBindings.BonusValeur;
            currentBonusLevel = 1;

            // Démarrage du serveur webhook si activé
            if (keyBindings.WebhookEnabled && !scriptStopped)
            {
                // An "error" licence answer has already set scriptStopped by now, so in that case
                // the webhook server is never started.
                StartWebhookServer();
            }
            
            if (!scriptStopped)
            {
                Notification.Show($"Chiliad Timer prêt. Menu : {keyBindings.MenuKey}");
            }
        }

        /// <summary>
        /// Exceptions from building or starting the server become a notification instead of
        /// escaping into the constructor.
        /// </summary>
        private void StartWebhookServer()
        {
            try
            {
                webhookServer = new WebhookServer();
                webhookServer.Start(keyBindings.WebhookPort);
                Notification.Show($"Serveur webhook TikTok démarré sur port {keyBindings.WebhookPort}");
            }
            catch (Exception ex)
            {
                Notification.Show($"Erreur démarrage webhook: {ex.Message}");
            }
        }

        /// <summary>
        /// Traite les commentaires TikTok en attente (vérifie chaque tick du jeu)
        /// </summary>
        private void ProcessTikTokComments()
        {
            // Null until StartWebhookServer runs, and set back to null by StopScript.
            if (webhookServer == null) return;

            // Traiter jusqu'à 3 commentaires par tick
            for (int i = 0; i < 3; i++)
            {
                // At most three comments are taken per frame, so a burst is spread over several
                // frames. An empty or null result ends the loop early.
                string comment = webhookServer.GetNextComment();
                if (string.IsNullOrEmpty(comment)) break;

                displayComments.Enqueue(new TikTokComment(comment));

                // Limiter le nombre de commentaires affichés
                while (displayComments.Count > maxDisplayComments)
                {
                    // Overflow drops entries from the head, which holds the oldest, so the five
                    // newest comments are kept.
                    displayComments.Dequeue();
                }
            }

            // Nettoyer les vieux commentaires
            while (displayComments.Count > 0 &&
                   (DateTime.Now - displayComments.Peek().DisplayTime).TotalSeconds > commentDisplayDuration)
            {
                // Comments are enqueued in arrival order, so checking only the head is enough:
                // once the head is younger than commentDisplayDuration, every entry behind it is
                // younger too.
                displayComments.Dequeue();
            }
        }

        /// <summary>
        /// Traite les actions déclenchées par les webhooks (vérifie chaque tick)
        /// </summary>
        private void ProcessWebhookActions()
        {
            if (webhookServer == null) return;

            // Traiter jusqu'à 5 actions par tick
            for (int i = 0; i < 5; i++)
            {
                // Each action is an array with the action type in slot 0 and an optional parameter
                // in slot 1. A null ends the loop for this frame, and at most five actions are
                // handled per frame.
                string[] action = webhookServer.GetNextAction();
                if (action == null) break;

                string actionType = action[0];
                string actionParam = action[1];

                // Unknown types match no case and are dropped. Licence checks happen inside the
                // called handlers, not here, so prison, arena, invincibility and fuel still refuse
                // non-paid licences, while teleports, bonus changes and dances do not.
                switch (actionType)
                {
                    case "tpchiliad":
                        OnTeleportRequested("chiliad");
                        break;
                    case "tpairport":
                        OnTeleportRequested("airport");
                        break;
                    case "bonusincrement":
                        OnBonusRequested();
                        break;
                    case "bonusdecrement":
                        OnBonusDecrementRequested();
                        break;
                    case "prison":
                        OnPrisonRequested();
                        break;
                    case "prisonfree":
                        OnPrisonRelease();
                        break;
                    case "arena":
                        OnArenaRequested();
                        break;
                    case "arenafree":
                        OnArenaRelease();
                        break;
                    case "invincible":
                        OnInvincibilityRequested();
                        break;
                    case "dance":
                        OnDanceRequested();
                        break;
                    case "stopdance":
                        StopAllDances();
                        break;
                    case "fuelfill":
                        FillFuel();
                        break;
                    case "fuelempty":
                        EmptyFuel();
                        break;
                    case "resetbonus":
                        ResetBonus();
                        break;
                    case "tpcloser":
                        // The parameter is parsed with the invariant culture, so "12.5" means
                        // twelve and a half whatever the system locale. A missing or unparsable
                        // value falls back to the configured TpDistanceMeters.
                        if (!string.IsNullOrEmpty(actionParam) && float.TryParse(actionParam, NumberStyles.Float, CultureInfo.InvariantCulture, out float closerDist))
                        {
                            TeleportCloserWithDistance(closerDist);
                        }
                        else
                        {
                            TeleportCloserToChiliad();
                        }
                        break;
                    case "tpfarther":
                        if (!string.IsNullOrEmpty(actionParam) && float.TryParse(actionParam, NumberStyles.Float, CultureInfo.InvariantCulture, out float fartherDist))
                        {
                            TeleportFartherWithDistance(fartherDist);
                        }
                        else
                        {
                            TeleportFartherFromChiliad();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Téléporte plus proche du Mont Chiliad avec distance personnalisée
        /// </summary>
        private void TeleportCloserWithDistance(float distance)
        {
            if (scriptStopped) return;

            Ped player = Game.Player.Character;
            // Direction is the unit vector from the player to chiliadPosition, including its
            // vertical part, so the move follows the straight 3D line. A distance larger than the
            // gap carries the player past the point; for example, 1000 m away with distance 200
            // leaves 800 m.
            Vector3 direction = (chiliadPosition - player.Position).Normalized;
            Vector3 newPos = player.Position + (direction * distance);
            player.Position = newPos;

            Notification.Show($"Téléporté {distance}m plus proche !");
        }

        /// <summary>
        /// Téléporte plus loin du Mont Chiliad avec distance personnalisée
        /// </summary>
        private void TeleportFartherWithDistance(float distance)
        {
            if (scriptStopped) return;

            Ped player = Game.Player.Character;
            Vector3 direction = (chiliadPosition - player.Position).Normalized;
            // Subtracting the same unit vector moves straight away from chiliadPosition; 800 m
            // away with distance 200 ends 1000 m away.
            Vector3 newPos = player.Position - (direction * distance);
            player.Position = newPos;

            Notification.Show($"Téléporté {distance}m plus loin !");
        }

        /// <summary>
        /// Dessine les commentaires TikTok en bas au centre de l'écran (NOIR + JAUNE)
        /// </summary>
        private void DrawTikTokComments()
        {
            if (displayComments.Count == 0) return;

            // Comments stack upward from CommentPositionY. The oldest, at the queue head, is
            // lowest, and each newer one sits lineHeight higher on screen.
            float startY = keyBindings.CommentPositionY;
            float lineHeight = 0.035f;
            int commentIndex = 0;

            foreach (var comment in displayComments)
            {
                float elapsedSeconds = (float)(DateTime.Now - comment.DisplayTime).TotalSeconds;

                // Calcul de l'opacité (fade in/out)
                int opacity = 255;
                // Opacity fades in over the first 0.5 s and out over the last second. At 0.25 s it
                // is 127, and with an 8-second lifetime it is also 127 at 7.5 s.
                if (elapsedSeconds < 0.5f) // Fade in
                    opacity = (int)(255 * (elapsedSeconds / 0.5f));
                else if (elapsedSeconds > commentDisplayDuration - 1f) // Fade out
                    opacity = (int)(255 * ((commentDisplayDuration - elapsedSeconds) / 1f));

                // The clamp keeps alpha within 0–255 when the elapsed time drifts slightly past
                // the lifetime before ProcessTikTokComments drops the entry.
                opacity = Math.Max(0, Math.Min(255, opacity));

                // Index 0 is the queue head, so with lineHeight 0.035 the third comment is drawn
                // 0.07 above startY. The shadow copy below is offset 0.002 right and down at 80%
                // of the opacity.
                float yPos = startY - (commentIndex * lineHeight);

                // TEXTE NOIR (ombre/arrière-plan)
                DrawCommentText(comment.Text, 0.502f, yPos + 0.002f, 0, 0, 0, (int)(opacity * 0.8f));

                // TEXTE JAUNE (devant)
                DrawCommentText(comment.Text, 0.5f, yPos, 255, 255, 0, opacity);

                commentIndex++;
            }
        }

        /// <summary>
        /// Dessine un texte pour les commentaires
        /// </summary>
        private void DrawCommentText(string text, float x, float y, int r, int g, int b, int a)
        {
            // Limiter la longueur du texte pour rester lisible
            if (text.Length > 80)
                text = text.Substring(0, 77) + "...";

            // By this point the text has at most 80 characters, because longer input was cut to
            // its first 77 plus "...". Font, scale, colour, centring and outline are all set
            // before the text command, and the text goes in as a player-name component drawn at
            // (x, y) in screen units.
            Function.Call(Hash.SET_TEXT_FONT, 4);
            Function.Call(Hash.SET_TEXT_SCALE, keyBindings.CommentTextSize, keyBindings.CommentTextSize);
            Function.Call(Hash.SET_TEXT_COLOUR, r, g, b, a);
            Function.Call(Hash.SET_TEXT_CENTRE, true);
            Function.Call(Hash.SET_TEXT_OUTLINE);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, x, y);
        }

        /// <summary>
        /// Applique les restrictions de temps selon la licence
        /// </summary>
        private void ApplyLicenseRestrictions()
        {
            // Licence "0" overrides the configured values with fixed ones and sets FuelEnabled to
            // false on the shared keyBindings object, so every fuel check reads false. Any other
            // status, including the empty one before the licence is known, uses the configured
            // values.
            if (licenceStatus == "0")
            {
                timerSeconds = 20;
                prisonDurationSeconds = 60;
                bonusDuration = TimeSpan.FromSeconds(300);
                invincibilityDurationSeconds = 15;
                keyBindings.FuelEnabled = false;
                showSupportText = true;
                Notification.Show("Licence gratuite: Temps fixés à 20s (Chiliad), 300s (Bonus)");
            }
            else
            {
                timerSeconds = keyBindings.TimerSeconds;
                prisonDurationSeconds = keyBindings.PrisonDuration;
                bonusDuration = TimeSpan.FromSeconds(keyBindings.BonusDuration);
                invincibilityDurationSeconds = keyBindings.InvincibilityDuration;
                showSupportText = keyBindings.ShowSupport;
            }
        }

        /// <summary>
        /// Charge le token depuis le fichier
        /// </summary>
        private void LoadToken()
        {
            try
            {
                // The full path is computed only for the messages; the existence check and the
                // read both use the relative path.
                string fullPath = Path.GetFullPath(tokenFilePath);
                if (File.Exists(tokenFilePath))
                {
                    // Trim removes the trailing newline or spaces a text editor may leave, which
                    // would otherwise end up in every URL.
                    token = File.ReadAllText(tokenFilePath).Trim();
                    Notification.Show($"Token chargé depuis : {fullPath}");
                }
                else
                {
                    Notification.Show($"Token manquant. Placez GarsaLorToken.txt ici : {fullPath}");
                }
            }
            catch (Exception ex)
            {
                Notification.Show($"Erreur chargement token : {ex.Message}");
            }
        }

        /// <summary>
        /// Vérifie la licence
        /// </summary>
        private void CheckLicence()
        {
            // Without a token no request is made, and licenceStatus keeps its previous value,
            // which is empty at startup.
            if (string.IsNullOrEmpty(token))
            {
                Notification.Show("Token manquant. Impossible de vérifier la licence.");
                return;
            }
            try
            {
                // Synchronous GET with a 10-second timeout on the script thread, so the
                // constructor or a config reload waits for the answer.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ToServerUrl(licenceUrl + token));
                req.Method = "GET";
                req.Timeout = 10000;
                using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    // Only the exact trimmed strings "0", "1" and "error" are recognised.
                    licenceStatus = reader.ReadToEnd().Trim();
                    if (licenceStatus == "0")
                    {
                        showSupportText = true;
                        Notification.Show("Licence gratuite détectée.");
                        ApplyLicenseRestrictions();
                    }
                    else if (licenceStatus == "1")
                    {
                        // Payante: utiliser les paramètres de config
                        showSupportText = keyBindings.ShowSupport;
                        Notification.Show("Licence payante ou partenaire agence détectée.");
                        ApplyLicenseRestrictions();
                    }
                    else if (licenceStatus == "error")
                    {
                        Notification.Show("Erreur de licence. Script arrêté.");
                        // StopScript detaches every handler and sets scriptStopped, so the script
                        // stays inert for the rest of the session.
                        StopScript();
                        return;
                    }
                    else
                    {
                        // An unrecognised answer is stored as-is and ApplyLicenseRestrictions is
                        // not rerun. Paid-only features refuse, while the timings from the earlier
                        // call stay in force.
                        Notification.Show("Réponse licence inconnue : " + licenceStatus);
                    }
                }
            }
            catch (Exception ex)
            {
                // Network or HTTP errors leave licenceStatus unchanged, so the script keeps
                // running with whatever status it had.
                Notification.Show("Erreur vérification licence : " + ex.Message);
            }
        }

        /// <summary>
        /// Vérifie la version du script
        /// </summary>
        private void CheckVersion()
        {
            try
            {
                // Assigned before the request so that the notifications and comparison use it even
                // when the fetch fails.
                currentVersion = SCRIPT_VERSION;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ToServerUrl(versionCheckUrl));
                req.Method = "GET";
                req.Timeout = 10000;
                using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string latestVersion = reader.ReadToEnd().Trim();
                    // Exact string comparison: "5.0" against "5.0.0" counts as an update.
                    if (currentVersion != latestVersion)
                    {
                        showUpdateNotification = true;
                        // Starts the 10-second window during which OnTick draws the update banner.
                        updateNotificationStartTime = DateTime.Now;
                        Notification.Show($"Mise à jour disponible ! Version actuelle: {currentVersion}, Nouvelle: {latestVersion}");
                    }
                    else
                    {
                        Notification.Show($"Version à jour: {currentVersion}");
                    }
                }
            }
            catch (Exception ex)
            {
                Notification.Show("Erreur vérification version : " + ex.Message);
            }
        }

        /// <summary>
        /// Arrête le script
        /// </summary>
        private void StopScript()
        {
            // The flag is set first so that calls arriving during teardown return at once.
            // Teardown then stops any dance, clears the queue, stops the webhook server and
            // detaches the Tick, KeyDown and menu handlers.
            scriptStopped = true;
            
            if (isDancing)
            {
                StopDancing();
            }
            danceQueue = 0;

            // Arrêter le serveur webhook
            if (webhookServer != null)
            {
                webhookServer.Stop();
                webhookServer = null;
            }
            
            Tick -= OnTick;
            KeyDown -= OnKeyDown;
            
            if (gameMenu != null)
            {
                gameMenu.OnTeleportRequested -= OnTeleportRequested;
                gameMenu.OnBonusRequested -= OnBonusRequested;
                gameMenu.OnBonusDecrementRequested -= OnBonusDecrementRequested;
                gameMenu.OnPrisonRequested -= OnPrisonRequested;
                gameMenu.OnConfigChanged -= OnConfigChanged;
                gameMenu.OnObjectifSet -= OnObjectifSet;
                gameMenu.OnWinSet -= OnWinSet;
                gameMenu.OnDeathCountSet -= OnDeathCountSet;
                gameMenu.OnPrisonRelease -= OnPrisonRelease;
                gameMenu.OnArenaRequested -= OnArenaRequested;
                gameMenu.OnArenaRelease -= OnArenaRelease;
                gameMenu.OnInvincibilityRequested -= OnInvincibilityRequested;
                gameMenu.OnDanceRequested -= OnDanceRequested;
                gameMenu.OnFuelFill -= FillFuel;
                gameMenu.OnFuelEmpty -= EmptyFuel;
            }
        }

        /// <summary>
        /// Gère les touches du clavier
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (scriptStopped) return;

            // Each binding is tested on its own, with no else between groups. A key bound to two
            // actions therefore fires both.
            if (e.KeyCode == keyBindings.MenuKey)
            {
                isMenuVisible = !isMenuVisible;
                gameMenu.SetVisible(isMenuVisible);
            }

            // Works only with licence "1". SET_NEW_WAYPOINT receives only X and Y, and
            // isWaypointSet then enables the premium GPS readout.
            if (e.KeyCode == keyBindings.GpsKey && licenceStatus == "1")
            {
                Function.Call(Hash.SET_NEW_WAYPOINT, chiliadPosition.X, chiliadPosition.Y);
                isWaypointSet = true;
                Notification.Show("GPS défini sur le Mont Chiliad !");
            }
            else if (e.KeyCode == keyBindings.GpsKey)
            {
                Notification.Show("GPS disponible uniquement avec licence payante.");
            }

            if (e.KeyCode == keyBindings.TpKey)
            {
                OnTeleportRequested("chiliad");
            }

            if (e.KeyCode == keyBindings.BonusKey)
            {
                OnBonusRequested();
            }
            
            if (e.KeyCode == keyBindings.BonusDecrementKey)
            {
                OnBonusDecrementRequested();
            }

            if (e.KeyCode == keyBindings.PrisonKey && licenceStatus == "1")
            {
                OnPrisonRequested();
            }
            else if (e.KeyCode == keyBindings.PrisonKey)
            {
                Notification.Show("Prison disponible uniquement avec licence payante.");
            }
            
            // Needs licence "1" and an active stay. With a paid licence and no stay the key does
            // nothing, and only non-paid licences get the refusal message.
            if (e.KeyCode == keyBindings.PrisonReleaseKey && licenceStatus == "1" && isInPrison)
            {
                OnPrisonRelease();
            }
            else if (e.KeyCode == keyBindings.PrisonReleaseKey && licenceStatus != "1")
            {
                Notification.Show("Libération de prison disponible uniquement avec licence payante.");
            }
            
            if (e.KeyCode == keyBindings.ArenaKey && licenceStatus == "1")
            {
                OnArenaRequested();
            }
            else if (e.KeyCode == keyBindings.ArenaKey)
            {
                Notification.Show("Arène disponible uniquement avec licence payante.");
            }
            
            // Same rule as prison release: paid licence and an active arena, with a message only
            // for non-paid licences.
            if (e.KeyCode == keyBindings.ArenaReleaseKey && licenceStatus == "1" && isInArena)
            {
                OnArenaRelease();
            }
            else if (e.KeyCode == keyBindings.ArenaReleaseKey && licenceStatus != "1")
            {
                Notification.Show("Libération de l'arène disponible uniquement avec licence payante.");
            }
            
            if (e.KeyCode == keyBindings.InvincibilityKey && licenceStatus == "1")
            {
                OnInvincibilityRequested();
            }
            else if (e.KeyCode == keyBindings.InvincibilityKey)
            {
                Notification.Show("Invincibilité disponible uniquement avec licence payante.");
            }
            
            if (e.KeyCode == keyBindings.DanceKey)
            {
                OnDanceRequested();
            }

            if (e.KeyCode == keyBindings.StopDanceKey)
            {
                StopAllDances();
            }
            
            if (e.KeyCode == keyBindings.CloserTpKey)
            {
                TeleportCloserToChiliad();
            }
            
            if (e.KeyCode == keyBindings.FartherTpKey)
            {
                TeleportFartherFromChiliad();
            }
            
            if (e.KeyCode == keyBindings.FuelFillKey)
            {
                FillFuel();
            }
            
            if (e.KeyCode == keyBindings.FuelEmptyKey)
            {
                EmptyFuel();
            }

            if (e.KeyCode == keyBindings.ResetBonusKey)
            {
                ResetBonus();
            }

            // Every key is forwarded to the menu while it is visible. Escape also clears the local
            // flag after being forwarded.
            if (isMenuVisible)
            {
                gameMenu.HandleInput(e.KeyCode);
                if (e.KeyCode == Keys.Escape) isMenuVisible = false;
            }
        }

        /// <summary>
        /// Téléporte plus proche du Mont Chiliad
        /// </summary>
        private void TeleportCloserToChiliad()
        {
            if (scriptStopped) return;
            
            Ped player = Game.Player.Character;
            Vector3 direction = (chiliadPosition - player.Position).Normalized;
            // Same straight-line move as TeleportCloserWithDistance, but using the configured
            // TpDistanceMeters.
            Vector3 newPosition = player.Position + (direction * keyBindings.TpDistanceMeters);
            player.Position = newPosition;
            Notification.Show($"Téléporté {keyBindings.TpDistanceMeters}m plus proche du Mont Chiliad !");
        }
        
        /// <summary>
        /// Téléporte plus loin du Mont Chiliad
        /// </summary>
        private void TeleportFartherFromChiliad()
        {
            if (scriptStopped) return;
            
            Ped player = Game.Player.Character;
            Vector3 direction = (chiliadPosition - player.Position).Normalized;
            // Same straight-line move away from chiliadPosition, using the configured
            // TpDistanceMeters.
            Vector3 newPosition = player.Position - (direction * keyBindings.TpDistanceMeters);
            player.Position = newPosition;
            Notification.Show($"Téléporté {keyBindings.TpDistanceMeters}m plus loin du Mont Chiliad !");
        }
        
        /// <summary>
        /// Remplir le carburant
        /// </summary>
        private void FillFuel()
        {
            // Refused unless the script is running, the licence is "1" and fuel is enabled; one
            // message covers all three reasons.
            if (scriptStopped || licenceStatus != "1" || !keyBindings.FuelEnabled)
            {
                Notification.Show("Remplissage carburant disponible uniquement avec licence payante et FUEL_ENABLED=TRUE.");
                return;
            }

            float oldFuel = currentFuel;
            // Capped at 100: a tank at 90 with a 25-point fill reaches 100, not 115.
            currentFuel = Math.Min(100f, currentFuel + keyBindings.FuelFillPercent);

            Ped player = Game.Player.Character;
            if (player.IsInVehicle())
            {
                Vehicle veh = player.CurrentVehicle;
                // Turning the engine back on lets a vehicle that stalled at 0% drive again once
                // fuel is added.
                Function.Call(Hash.SET_VEHICLE_ENGINE_ON, veh, true, true);
            }

            Notification.Show($"Carburant augmenté de {keyBindings.FuelFillPercent:F0}% ! ({oldFuel:F0}% -> {currentFuel:F0}%)");
        }

        /// <summary>
        /// Vider le carburant
        /// </summary>
        private void EmptyFuel()
        {
            if (scriptStopped || licenceStatus != "1" || !keyBindings.FuelEnabled)
            {
                Notification.Show("Vidage carburant disponible uniquement avec licence payante et FUEL_ENABLED=TRUE.");
                return;
            }

            float oldFuel = currentFuel;
            // Floored at 0: 10 minus a 25-point drain gives 0, and only that empty case forces the
            // engine off.
            currentFuel = Math.Max(0f, currentFuel - keyBindings.FuelEmptyPercent);

            Ped player = Game.Player.Character;
            if (player.IsInVehicle())
            {
                Vehicle veh = player.CurrentVehicle;
                if (currentFuel <= 0)
                {
                    Function.Call(Hash.SET_VEHICLE_ENGINE_ON, veh, false, true);
                }
            }

            Notification.Show($"Carburant réduit de {keyBindings.FuelEmptyPercent:F0}% ! ({oldFuel:F0}% -> {currentFuel:F0}%)");
        }

        /// <summary>
        /// SUPPRIME le bonus en cours et annule le timer
        /// </summary>
        private void ResetBonus()
        {
            // Returns early with a message when no bonus is running, so the reset URL is sent only
            // for an active bonus.
            if (!isBonusActive)
            {
                Notification.Show("Aucun bonus actif à reset.");
                return;
            }

            isBonusActive = false;
            // Setting the end time to now means the HUD and DrawBonusInfo show no time left even
            // before the next bonus starts.
            bonusEndTime = DateTime.Now; // Termine immédiatement
            currentBonusLevel = 1;

            // Appelle l'URL de reset
            CallUrl(resetBonusUrl + token);

            Notification.Show("~r~Bonus RESET ! Timer annulé.");
        }

        /// <summary>
        /// Couleur arc-en-ciel variant avec le temps
        /// </summary>
        private (int r, int g, int b) GetRainbowColor(float time)
        {
            // Three sine waves, 2 radians apart, over game time in seconds. Each channel lies
            // between 1 and 255 and the cycle repeats about every 6.28 s. At t = 0 the colour is
            // (128, 243, 31).
            float frequency = 1f;
            int r = (int)(Math.Sin(frequency * time + 0f) * 127 + 128);
            int g = (int)(Math.Sin(frequency * time + 2f) * 127 + 128);
            int b = (int)(Math.Sin(frequency * time + 4f) * 127 + 128);
            return (r, g, b);
        }

        /// <summary>
        /// Boucle principale (Tick)
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            if (scriptStopped) return;

            try
            {
                Ped player = Game.Player.Character;
                // Computed once per frame; the start and cancel checks below both use this value.
                bool inCircle = player.Position.DistanceTo(chiliadPosition) <= circleRadius;

                // Clears isWaypointSet once the waypoint is gone, whether reached or removed,
                // which hides the premium GPS lines.
                if (isWaypointSet && !Function.Call<bool>(Hash.IS_WAYPOINT_ACTIVE))
                {
                    isWaypointSet = false;
                }
                
                CheckVehicleChange();
                
                // Fuel burns only with fuel enabled, licence "1", and a non-bicycle vehicle that
                // still has fuel.
                if (keyBindings.FuelEnabled && licenceStatus == "1")
                {
                    Vehicle veh = player.IsInVehicle() ? player.CurrentVehicle : null;

                    if (veh != null && veh.ClassType != VehicleClass.Cycles && currentFuel > 0)
                    {
                        // Reads input 71 of control group 0 as an analogue 0–1 value. Anything
                        // above throttleThreshold counts as pressing.
                        float throttle = Function.Call<float>(Hash.GET_CONTROL_NORMAL, 0, 71);

                        if (throttle > throttleThreshold)
                        {
                            var now = DateTime.Now;
                            // Deductions happen at most once per FuelConsumptionInterval seconds
                            // and scale with throttle. A rate of 0.5 at throttle 0.6 removes 0.3
                            // points per interval, so a full tank lasts about 333 intervals at
                            // that input.
                            if ((now - lastFuelConsumption).TotalSeconds >= keyBindings.FuelConsumptionInterval)
                            {
                                float consumption = keyBindings.FuelConsumptionRate * throttle;
                                currentFuel -= consumption;
                                if (currentFuel < 0) currentFuel = 0f;
                                lastFuelConsumption = now;
                            }
                        }
                    }

                    // This runs every frame, so the engine is switched off again whenever it is
                    // restarted while the tank is empty.
                    if (currentFuel <= 0 && veh != null)
                    {
                        Function.Call(Hash.SET_VEHICLE_ENGINE_ON, veh, false, true);
                    }
                }

                // Webhook TikTok
                if (keyBindings.WebhookEnabled)
                {
                    // Comments are handled before actions. Both only read from the webhook
                    // server's queues, and handlers run here on the script thread.
                    ProcessTikTokComments();
                    ProcessWebhookActions();
                }

                // Game time in seconds drives the marker's colour cycle, so the colour freezes
                // while the game is paused.
                float time = Game.GameTime / 1000.0f;
                var (r, g, b) = GetRainbowColor(time);
                // Draws a marker each frame at chiliadPosition shifted +1 on Y and −2 on Z, sized
                // 5 × 5 × 1, tinted with the rainbow colour at alpha 100.
                Function.Call(Hash.DRAW_MARKER, 1, 
                    chiliadPosition.X, chiliadPosition.Y + 1f, chiliadPosition.Z - 2f, 
                    0f, 0f, 0f, 0f, 0f, 0f, 5.0f, 5.0f, 1.0f, 
                    r, g, b, 100, 
                    false, false, 2, false, 
                    null, null, false);

                // Entering the circle starts the challenge once. StartTimer leaves the flag false
                // when the token is missing.
                if (inCircle && !isTimerActive)
                {
                    StartTimer();
                }

                if (isTimerActive)
                {
                    // Leaving the circle cancels the challenge and returns at once, skipping the
                    // rest of this frame: dances, HUD, bonus expiry, death check, prison and
                    // arena.
                    if (!inCircle)
                    {
                        CancelTimer();
                        return;
                    }

                    // Counts down in whole-second steps based on real time, not frame count. With
                    // 20 seconds, CompleteTimer runs on the frame where the twentieth decrement
                    // brings remainingTime to 0.
                    if ((DateTime.Now - lastSecondUpdate).TotalSeconds >= 1.0)
                    {
                        remainingTime--;
                        lastSecondUpdate = DateTime.Now;

                        if (remainingTime <= 0)
                        {
                            // CompleteTimer teleports to airportPosition, so on the next frame
                            // inCircle is false and the challenge does not restart.
                            CompleteTimer();
                            return;
                        }
                    }

                    DrawStyledCenteredText($"Temps restant : {remainingTime}s", 0.45f);
                    if (showSupportText)
                        DrawStyledCenteredText("garsalor.example (streamer_demo)", 0.52f);
                }

                if (isDancing)
                {
                    // The dance has run its 10 seconds: stop it, then start the next queued dance
                    // if there is one.
                    if (DateTime.Now >= danceEndTime)
                    {
                        StopDancing();
                        StartNextDance();
                    }
                    else
                    {
                        // After the 3-second grace period, an animation that is no longer playing
                        // counts as ended early and the queue moves on. StartNextDance does
                        // nothing when the queue is empty, which leaves dancing off.
                        if (!justStartedDancing && DateTime.Now > danceStartTime.AddSeconds(3) && 
                            !Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, player, currentAnimDict, currentAnimName, 3))
                        {
                            isDancing = false;
                            Notification.Show("Danse terminée prématurément - Chaînage à la suivante");
                            StartNextDance();
                        }
                        else
                        {
                            DrawStyledCenteredText($"En train de danser... (File: {danceQueue})", 0.35f);
                            if (justStartedDancing && DateTime.Now > danceStartTime.AddSeconds(3))
                                justStartedDancing = false;
                        }
                    }
                }

                if (showUpdateNotification)
                {
                    if ((DateTime.Now - updateNotificationStartTime).TotalSeconds >= updateNotificationDurationSeconds)
                    {
                        showUpdateNotification = false;
                    }
                    else
                    {
                        DrawStyledCenteredText("Garsalor.example Mise à jour disponible !", 0.35f);
                    }
                }

                // Dessiner les commentaires TikTok
                if (keyBindings.WebhookEnabled)
                {
                    DrawTikTokComments();
                }

                // Licence "0" gets the minimal death counter. Every other status, including an
                // empty or unknown one, gets the full HUD.
                if (licenceStatus == "0")
                {
                    DrawFlatDesignForFree();
                }
                else
                {
                    // CurrentVehicle is null on foot; DrawEnhancedHUD then takes the speed from
                    // the ped's velocity.
                    Vehicle veh = player.CurrentVehicle;
                    DrawEnhancedHUD(player, veh);
                }
                
                // Natural expiry: tells the server the bonus ended and puts the level back to 1.
                if (isBonusActive && DateTime.Now >= bonusEndTime)
                {
                    isBonusActive = false;
                    currentBonusLevel = 1;
                    CallUrl(bonusEndUrl + token);
                    Notification.Show("Bonus terminé ! Niveau réinitialisé.");
                }

                // Deaths are counted on the rising edge: wasDeadLastTick makes one death add one,
                // however many frames the player stays dead. Deaths in prison or in the arena are
                // not counted, and they also reset the flag.
                if (player.IsDead && !isInPrison && !isInArena)
                {
                    if (!wasDeadLastTick)
                    {
                        wasDeadLastTick = true;

                        deathCount++;

                        // With LoseWinOnDeath, a paid licence and a token, each counted death also
                        // removes one win on the server.
                        if (keyBindings.LoseWinOnDeath && licenceStatus == "1" && !string.IsNullOrEmpty(token))
                        {
                            CallUrl(REMOVE_WIN_URL + token);
                            Notification.Show("~r~Mort → -1 Win (perdue)");
                        }
                    }
                }
                else
                {
                    wasDeadLastTick = false;
                }
                
                if (isInPrison)
                {
                    if (keyBindings.PrisonInvincibility)
                    {
                        Game.Player.Character.IsInvincible = true;
                    }
                    
                    // Remaining time is the stay total minus the whole seconds elapsed: a total of
                    // 120 after 45 s shows 75. A request during the stay raises the total, so the
                    // display jumps up by prisonDurationSeconds.
                    int remainingPrisonTime = totalPrisonTime - (int)(DateTime.Now - prisonStartTime).TotalSeconds;
                    DrawStyledCenteredText($"Temps en prison restant : {remainingPrisonTime}s", 0.45f);
                    
                    if (Game.Player.Character.Position.DistanceTo(prisonPosition) > prisonRadius)
                    {
                        Game.Player.Character.Position = prisonPosition;
                    }

                    // Release happens on the first frame where the elapsed time reaches the
                    // accumulated total; OnPrisonRelease then restores originalPosition.
                    if ((DateTime.Now - prisonStartTime) >= TimeSpan.FromSeconds(totalPrisonTime))
                    {
                        OnPrisonRelease();
                    }
                }

                if (isInArena)
                {
                    // UpdateArena runs first so that the count shown and the end check below use
                    // this frame's live enemy count.
                    UpdateArena();
                    DrawStyledCenteredText($"Arène - Policiers: {nbPoliciers}/{initialPoliciers}", 0.42f);
                    
                    if (Game.Player.Character.Position.DistanceTo(arenaPosition) > arenaRadius)
                    {
                        Game.Player.Character.Position = arenaPosition;
                    }

                    // Ends the arena as soon as no live enemies remain, including right after
                    // spawning when NbPoliciers is 0.
                    if (nbPoliciers <= 0)
                    {
                        EndArena();
                    }
                    
                    if (!Game.Player.IsAlive)
                    {
                        // Script.Wait pauses only this script for 2 seconds. The player is then
                        // returned to the arena only if it is still running.
                        Script.Wait(2000);
                        if (isInArena)
                        {
                            Game.Player.Character.Position = arenaPosition;
                        }
                    }
                }

                if (isMenuVisible)
                {
                    gameMenu.Draw();
                }

                if (isInvincibilityActive)
                {
                    // On expiry, IsInvincible is set to false regardless of whether prison
                    // invincibility is also meant to be on; prison code sets it again on the next
                    // frame.
                    if (DateTime.Now >= invincibilityEndTime)
                    {
                        isInvincibilityActive = false;
                        Game.Player.Character.IsInvincible = false;
                        Notification.Show("Invincibilité terminée !");
                    }
                    else
                    {
                        Game.Player.Character.IsInvincible = true;
                        // Truncated to whole seconds, so 4.9 s left shows 4.
                        int remainingInvTime = (int)(invincibilityEndTime - DateTime.Now).TotalSeconds;
                        DrawStyledCenteredText($"Invincible : {remainingInvTime}s", 0.38f);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in a frame becomes a notification. The steps after the throw are
                // skipped for that frame only, and the next frame runs normally.
                Notification.Show($"Erreur Tick : {ex.Message}");
            }
        }

        // Message « Wasted » personnalisé
        private void DisplayCustomWastedMessage(string msg, int duration)
        {
            // Blocks this script until `duration` milliseconds of game time have passed, rendering
            // the shard every frame at half time scale, then restores a time scale of 1.
            Scaleform scaleform = new Scaleform("MP_BIG_MESSAGE_FREEMODE");
            scaleform.CallFunction("SHOW_SHARD_WASTED_MP_MESSAGE", msg, "Tu reviens de loin !", 5);

            int endTime = Game.GameTime + duration;

            Script.Wait(0);
            while (Game.GameTime < endTime)
            {
                scaleform.Render2D();
                Game.TimeScale = 0.5f;
                Script.Yield();
            }
            Game.TimeScale = 1.0f;
        }

        private void DrawFuelAboveVehicle(Vehicle vehicle)
        {
            // Draws nothing without fuel enabled and a paid licence. The check below reads the
            // player's current vehicle again rather than using the argument.
            if (!keyBindings.FuelEnabled || licenceStatus != "1")
                return;

            Ped player = Game.Player.Character;
            if (!player.IsInVehicle())
                return;

            Vehicle veh = player.CurrentVehicle;

            if (veh == null || veh.ClassType == VehicleClass.Cycles)
                return;

            float x = uiX;
            float y = uiY + 0.12f;

            // Texte du pourcentage de carburant
            string fuelText = $"Carburant : {currentFuel:F0}%";

            Function.Call(Hash.SET_TEXT_FONT, 7);
            Function.Call(Hash.SET_TEXT_SCALE, 0.65f, 0.65f);

            // Text colour depends on the fuel level: above 50 it is (100, 255, 100), from 26 to 50
            // it is (255, 200, 100), and at 25 or less it is (255, 100, 100).
            int colorR = currentFuel > 50 ? 100 : 255;
            int colorG = currentFuel > 50 ? 255 : (currentFuel > 25 ? 200 : 100);
            int colorB = 100;

            Function.Call(Hash.SET_TEXT_COLOUR, colorR, colorG, colorB, 255);
            Function.Call(Hash.SET_TEXT_CENTRE, true);
            Function.Call(Hash.SET_TEXT_OUTLINE);

            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, fuelText);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, x, y);

            float barY = y + 0.03f;
            float barWidth = 0.18f;
            float barHeight = 0.015f;

            Function.Call(Hash.DRAW_RECT, x, barY, barWidth, barHeight, 0, 0, 0, 180);

            int segments = 20;
            // The filled width is barWidth × fuel/100, split into 20 equal segments drawn side by
            // side. At 50% fuel the fill is 0.09 wide and each segment is 0.0045.
            float segmentWidth = (barWidth * (currentFuel / 100f)) / segments;
            float segmentStartX = x - ((barWidth * (currentFuel / 100f)) / 2) + (segmentWidth / 2);

            for (int i = 0; i < segments; i++)
            {
                float percent = (float)i / segments;

                int segR, segG, segB;

                // Segment colour comes from the fuel level, not the segment position. At 75% the
                // transition point is 0.5, which gives (177, 255, 50).
                if (currentFuel > 50)
                {
                    float transitionPoint = (currentFuel - 50) / 50f;
                    segR = (int)(100 + (155 * (1f - transitionPoint)));
                    segG = 255;
                    segB = (int)(100 * transitionPoint);
                }
                else if (currentFuel > 25)
                {
                    float transitionPoint = (currentFuel - 25) / 25f;
                    segR = 255;
                    segG = (int)(200 + (55 * transitionPoint));
                    segB = 100;
                }
                else
                {
                    float transitionPoint = (currentFuel / 25f);
                    segR = 255;
                    segG = (int)(100 * transitionPoint);
                    segB = 100;
                }

                // Brightness rises along the bar: the first segment is drawn at 0.7 of the colour
                // and the last at 0.985.
                float intensity = 0.7f + (0.3f * percent);
                int segmentR = (int)(segR * intensity);
                int segmentG = (int)(segG * intensity);
                int segmentB = (int)(segB * intensity);

                float segmentX = segmentStartX + (i * segmentWidth);

                Function.Call(Hash.DRAW_RECT,
                    segmentX,
                    barY,
                    segmentWidth,
                    barHeight * 0.85f,
                    segmentR, segmentG, segmentB, 255);
            }

            float borderThickness = 0.002f;
            float currentBarWidth = barWidth * (currentFuel / 100f);
            float startX = x - currentBarWidth / 2;

            Function.Call(Hash.DRAW_RECT, x - (barWidth - currentBarWidth) / 2, barY - barHeight/2, currentBarWidth, borderThickness, 255, 255, 255, 200);
            Function.Call(Hash.DRAW_RECT, x - (barWidth - currentBarWidth) / 2, barY + barHeight/2, currentBarWidth, borderThickness, 255, 255, 255, 200);
            Function.Call(Hash.DRAW_RECT, startX, barY, borderThickness, barHeight, 255, 255, 255, 200);
            Function.Call(Hash.DRAW_RECT, startX + currentBarWidth, barY, borderThickness, barHeight, 255, 255, 255, 200);

            // Thin grey lines outline the full bar width, so the empty part of the tank stays
            // visible.
            Function.Call(Hash.DRAW_RECT, x, barY - (barHeight/2), barWidth, borderThickness * 0.5f, 100, 100, 100, 150);
            Function.Call(Hash.DRAW_RECT, x, barY + (barHeight/2), barWidth, borderThickness * 0.5f, 100, 100, 100, 150);
            Function.Call(Hash.DRAW_RECT, x - barWidth/2, barY, borderThickness * 0.5f, barHeight, 100, 100, 100, 150);
            Function.Call(Hash.DRAW_RECT, x + barWidth/2, barY, borderThickness * 0.5f, barHeight, 100, 100, 100, 150);
        }

        private void OnDanceRequested()
        {
            if (scriptStopped) return;
            
            // The cap counts only waiting dances; a request while ten are queued is refused
            // without changing the queue.
            if (danceQueue >= 10)
            {
                Notification.Show("File de danses pleine (max 10). Attends la fin !");
                return;
            }
            
            danceQueue++;
            
            if (!isDancing)
            {
                StartNextDance();
            }
            else
            {
                Notification.Show($"Danse ajoutée ! Total en file: {danceQueue}");
            }
        }
        
        /// <summary>
        /// Takes one queued dance and gives it 10 seconds. The end time is set after
        /// StartRandomDance returns, which may already have waited for the animation to load.
        /// </summary>
        private void StartNextDance()
        {
            if (scriptStopped || danceQueue <= 0) return;
            
            danceQueue--;
            StartRandomDance();
            danceEndTime = DateTime.Now.AddSeconds(10);
            Notification.Show("Danse démarrée !");
        }

        private void StartRandomDance()
        {
            try
            {
                Ped player = Game.Player.Character;
                Random random = new Random();

                string[] selectedAnimations;
                string[] selectedAnimationNames;

                // Only the mp_m_freemode_01 model uses the male set; every other model uses the
                // female set.
                if (player.Model.Hash == new Model("mp_m_freemode_01").Hash)
                {
                    selectedAnimations = maleDanceAnimations;
                    selectedAnimationNames = maleDanceAnimationNames;
                }
                else
                {
                    selectedAnimations = femaleDanceAnimations;
                    selectedAnimationNames = femaleDanceAnimationNames;
                }

                // One index picks both the dictionary and the clip, which is why the paired arrays
                // must stay aligned.
                int randomIndex = random.Next(selectedAnimations.Length);
                currentAnimDict = selectedAnimations[randomIndex];
                currentAnimName = selectedAnimationNames[randomIndex];

                Function.Call(Hash.REQUEST_ANIM_DICT, currentAnimDict);

                DateTime startTime = DateTime.Now;
                // Polls every 10 ms for up to 5 s. On timeout the dance goes back in the queue and
                // StartNextDance retries with a new random pick, so each failed load costs up to
                // five seconds.
                while (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, currentAnimDict))
                {
                    Script.Wait(10);
                    if ((DateTime.Now - startTime).TotalMilliseconds > 5000)
                    {
                        Notification.Show($"Erreur: Impossible de charger '{currentAnimDict}'. Essaie une autre...");
                        danceQueue++;
                        StartNextDance();
                        return;
                    }
                }

                // Tasks are cleared, then a stand-still task longer than the 10-second dance is
                // given. The 200 ms wait separates these tasks from the animation task that
                // follows.
                Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, player);
                Function.Call(Hash.TASK_STAND_STILL, player, 11000);
                Script.Wait(200);

                // Duration −1 leaves the end to OnTick, which stops the dance after 10 seconds.
                Function.Call(Hash.TASK_PLAY_ANIM, player, currentAnimDict, currentAnimName, 
                    8.0f, -8.0f, -1, 1, 0.0f, false, false, false);

                // These fields are set only after the animation task is issued, so OnTick's
                // 3-second grace period starts here.
                isDancing = true;
                danceStartTime = DateTime.Now;
                justStartedDancing = true;
            }
            catch (Exception ex)
            {
                // Any failure puts the dance back in the queue and tries another pick, as a load
                // timeout does.
                Notification.Show($"Erreur lors du démarrage de la danse : {ex.Message}");
                danceQueue++;
                StartNextDance();
            }
        }
        
        private void StopDancing()
        {
            try
            {
                Ped player = Game.Player.Character;
                Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, player);
                isDancing = false;
                justStartedDancing = false;
                
                // The dictionary is released and the name cleared, so a second StopDancing call
                // does not release it again.
                if (!string.IsNullOrEmpty(currentAnimDict))
                {
                    Function.Call(Hash.REMOVE_ANIM_DICT, currentAnimDict);
                    currentAnimDict = "";
                }

                Notification.Show("Danse arrêtée !");
            }
            catch (Exception ex)
            {
                Notification.Show($"Erreur lors de l'arrêt de la danse : {ex.Message}");
            }
        }

        private void StopAllDances()
        {
            if (scriptStopped) return;
            
            if (isDancing)
            {
                StopDancing();
            }
            
            // Clears the waiting dances too, so none start after the current one stops.
            danceQueue = 0;
            Notification.Show("Toutes les danses arrêtées !");
        }

        private void OnInvincibilityRequested()
        {
            if (scriptStopped) return;
            
            if (licenceStatus != "1")
            {
                Notification.Show("Invincibilité disponible uniquement avec licence payante.");
                return;
            }
            
            // Stacks time: with 15-second periods, a request with 5 s left gives 20 s. When
            // inactive, the timer starts from now.
            if (isInvincibilityActive)
            {
                invincibilityEndTime = invincibilityEndTime.AddSeconds(invincibilityDurationSeconds);
            }
            else
            {
                invincibilityEndTime = DateTime.Now.AddSeconds(invincibilityDurationSeconds);
                isInvincibilityActive = true;
            }
            
            Game.Player.Character.IsInvincible = true;
            // The total shown is the whole time left, truncated to seconds.
            int totalSeconds = (int)(invincibilityEndTime - DateTime.Now).TotalSeconds;
            Notification.Show($"Invincibilité ajoutée ! Total : {totalSeconds}s");
        }

        /// <summary>
        /// Affichage simplifié pour la licence gratuite
        /// </summary>
        private void DrawFlatDesignForFree()
        {
            // The first line sits 0.03 below the top of the uiY/uiHeight box, and each further
            // line is 0.04 lower.
            float currentY = uiY - uiHeight / 2 + 0.03f;
            float lineHeight = 0.04f;

            // The support line appears only while no challenge is running, so the countdown text
            // has the space.
            if (!isTimerActive && showSupportText)
            {
                DrawSupportText(currentY);
                currentY += lineHeight;
            }

            string deathText = $"Morts : {deathCount}";
            DrawFlatText(deathText, uiX, currentY);
            currentY += lineHeight;
        }

        /// <summary>
        /// Speeds under 2 m/s give "--:--", and more than 99 minutes gives "99m+". At 1500 m and 25
        /// m/s the result is "01:00".
        /// </summary>
        private string CalculateETA(float distance, Ped player)
        {
            float speed = player.Velocity.Length();
            if (speed < 2f) return "--:--";
            
            float seconds = distance / speed;
            TimeSpan eta = TimeSpan.FromSeconds(seconds);
            
            if (eta.TotalMinutes > 99) return "99m+";
            
            return $"{(int)eta.TotalMinutes:D2}:{eta.Seconds:D2}";
        }

        /// <summary>
        /// Draws a bottom bar centred at x = 0.5 with two optional panels above it (GPS on the
        /// left, bonus on the right), a left block for fuel or the time since the last win, the
        /// speed in the middle and info rows on the right.
        /// </summary>
        private void DrawEnhancedHUD(Ped player, Vehicle veh)
        {
            float x = 0.5f;           
            float barY = 0.89f;
            float barW = 0.42f;       
            float barH = 0.12f;       
            
            float squareSize = 0.09f;        
            float squareY = barY - squareSize;

            // GPS Distance
            if (Function.Call<bool>(Hash.IS_WAYPOINT_ACTIVE))
            {
                float distance = player.Position.DistanceTo(chiliadPosition);
                // Distances over 1000 m show as kilometres with one decimal (1532 gives "1.5KM");
                // shorter ones show as whole metres (850.7 gives "850M").
                string dist = distance > 1000 ? $"{distance / 1000:F1}KM" : $"{(int)distance}M";

                string eta = "";
                if (keyBindings.ShowETA)
                {
                    float speed = player.Velocity.Length();
                    if (speed > 2f)
                    {
                        // ETA is the straight-line distance divided by the current speed: 1200 m
                        // at 20 m/s gives " (01:00)".
                        TimeSpan timeLeft = TimeSpan.FromSeconds(distance / speed);
                        eta = $" ({(int)timeLeft.TotalMinutes:D2}:{timeLeft.Seconds:D2})";
                    }
                }

                float gpsX = x - 0.12f;
                float gpsY = squareY;  

                Function.Call(Hash.DRAW_RECT, gpsX, gpsY, 0.17f, 0.045f, 0, 0, 0, 160);
                DrawCustomText($"GPS: {dist}{eta}", gpsX, gpsY - 0.018f, 0.7f, Color.LimeGreen, true, 7);
            }

            // Bonus Info
            if (isBonusActive)
            {
                TimeSpan remaining = bonusEndTime - DateTime.Now;
                // The panel is skipped on a frame where the end time has passed but OnTick has not
                // yet cleared the bonus.
                if (remaining.TotalSeconds > 0)
                {
                    float bonusX = x + 0.12f;
                    float bonusY = squareY;   

                    Function.Call(Hash.DRAW_RECT, bonusX, bonusY, 0.17f, 0.045f, 0, 0, 0, 160);
                    DrawCustomText($"x{currentBonusLevel}  {(int)remaining.TotalMinutes:D2}:{remaining.Seconds:D2}", 
                        bonusX, bonusY - 0.018f, 0.75f, Color.Yellow, true, 7);
                }
            }

            // Fond principal
            Function.Call(Hash.DRAW_RECT, x, barY, barW, barH, 0, 0, 0, 190);
            
            // Bordure cyan
            Function.Call(Hash.DRAW_RECT, x, barY - barH / 2, barW, 0.005f, 0, 255, 200, 255);

            // 3 carrés
            string secondsText = "00:00";
            if (lastWinTime != DateTime.MinValue)
            {
                TimeSpan diff = DateTime.Now - lastWinTime;
                // Minutes can exceed 59 and seconds wrap: 75 s after a win shows "01:15".
                secondsText = $"{(int)diff.TotalMinutes:D2}:{diff.Seconds:D2}";
            }

            if (keyBindings.FuelEnabled)
            {
                float barX = x - 0.155f;
                float barWidth = 0.07f;
                float barHeight = 0.035f;

                float fuelPercent = currentFuel / 100f;

                // At 25% or less the fill alternates red and transparent each half second, giving
                // a 1 Hz blink.
                Color barColor = fuelPercent > 0.25f ? Color.LimeGreen :
                                 (DateTime.Now.Millisecond < 500 ? Color.Red : Color.Transparent);

                DrawCustomText("CARBURANT", barX, barY - 0.05f, 0.5f, Color.White, true, 0);

                Function.Call(Hash.DRAW_RECT, barX, barY - 0.01f,
                    barWidth, barHeight, 40, 40, 40, 255);

                // The fill is left-aligned: its centre moves left by half the empty width. At 40%
                // fuel with width 0.07 the fill is 0.028 wide and centred 0.021 left of barX.
                Function.Call(Hash.DRAW_RECT, barX - (barWidth * (1 - fuelPercent)) / 2, barY - 0.01f,
                    barWidth * fuelPercent, barHeight, barColor.R, barColor.G, barColor.B, barColor.A);
            }
            else
            {
                DrawCustomText("DERNIERE WIN", x - 0.155f, barY - 0.045f, 0.5f, Color.White, true, 0);
                DrawCustomText(secondsText, x - 0.155f, barY + 0.0f, 0.75f, 
                    Color.FromArgb(100, 200, 255), true, 4);
            }

            // KM/H
            float speedKMH = veh != null ? (veh.Speed * 3.6f) : (player.Velocity.Length() * 3.6f);
            // Vehicle speed is in m/s, so × 3.6 gives km/h: 25 m/s shows 90. On foot the ped's
            // velocity length is used instead.
            DrawCustomText($"{(int)speedKMH}", x - 0.02f, barY - 0.065f, 1.8f, Color.White, true, 4);
            DrawCustomText("KM/H", x - 0.02f, barY + 0.025f, 0.45f, 
                Color.FromArgb(200, 255, 255, 255), true, 0);

            // Infos droite
            float infoX = x + 0.08f;
            float infoValX = infoX + 0.09f;
            float infoGap = 0.032f;
            float infoY = barY - 0.045f;

            DrawCustomText("MORTS:", infoX, infoY, 0.5f, Color.Red, false, 0);
            DrawCustomText($"{deathCount}", infoValX, infoY - 0.005f, 0.65f, Color.White, false, 4);

            if (keyBindings.FuelEnabled)
            {
                DrawCustomText("DERNIERE WIN:", infoX, infoY + infoGap, 0.5f, Color.LightGray, false, 0);
                DrawCustomText(secondsText, infoValX, infoY + infoGap - 0.005f, 0.65f, 
                    Color.FromArgb(100, 200, 255), false, 4);
            }

            string timeString = DateTime.Now.ToString("HH:mm");
            // The clock row moves down one row when the fuel layout adds the "last win" row above
            // it.
            float heureOffset = keyBindings.FuelEnabled ? infoGap * 2 : infoGap;
            DrawCustomText("HEURE:", infoX, infoY + heureOffset, 0.5f, Color.LightGray, false, 0);
            DrawCustomText(timeString, infoValX, infoY + heureOffset - 0.005f, 0.65f, Color.White, false, 4);

            // Support
            if (keyBindings.ShowSupport)
            {
                DrawCustomText("WWW.GARSALOR.EXAMPLE", x, barY + barH / 2 + 0.005f, 0.35f, 
                    Color.FromArgb(150, 255, 255, 255), true, 0);
            }
        }

        /// <summary>
        /// Dessine du texte avec police personnalisée
        /// </summary>
        private void DrawCustomText(string text, float x, float y, float scale, Color col, 
            bool center, int font)
        {
            // Centring is set only when requested. Left-aligned text starts at x, while centred
            // text is centred on x.
            Function.Call(Hash.SET_TEXT_FONT, font);
            Function.Call(Hash.SET_TEXT_SCALE, scale, scale);
            Function.Call(Hash.SET_TEXT_COLOUR, col.R, col.G, col.B, col.A);

            if (center)
            {
                Function.Call(Hash.SET_TEXT_CENTRE, true);
            }

            Function.Call(Hash.SET_TEXT_OUTLINE);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, x, y);
        }

        /// <summary>
        /// Design premium
        /// </summary>
        private void DrawPremiumDesign()
        {
            // Lines stack downward: support text (only when no challenge runs), deaths, the bonus
            // when its level is above 1, then the GPS lines. The fuel gauge is drawn separately,
            // below uiY.
            float currentY = uiY - uiHeight / 2 + 0.03f;
            float lineHeight = 0.04f;

            if (!isTimerActive && showSupportText)
            {
                DrawSupportText(currentY);
                currentY += lineHeight;
            }

            DrawDeathCount(deathCount, currentY);
            currentY += lineHeight;

            if (isBonusActive && currentBonusLevel > 1)
            {
                DrawBonusInfo(currentY);
                currentY += lineHeight;
            }

            if (keyBindings.ShowGpsDistance && isWaypointSet && licenceStatus == "1")
            {
                DrawGPSDistance(currentY);
            }
            
            if (keyBindings.FuelEnabled && licenceStatus == "1")
            {
                Ped player = Game.Player.Character;
                if (player.IsInVehicle())
                {
                    Vehicle veh = player.CurrentVehicle;
                    if (veh != null && veh.ClassType != VehicleClass.Cycles)
                    {
                        DrawFuelAboveVehicle(veh);
                    }
                }
            }
        }

        /// <summary>
        /// Formate le temps en secondes en texte lisible
        /// </summary>
        private string FormatTime(int totalSeconds)
        {
            // Picks the largest unit that fits: 3725 gives "1h 02m 05s", 125 gives "2m 05s", 45
            // gives "45s", and a negative value such as −3 gives "-3s".
            if (totalSeconds >= 3600)
            {
                int hours = totalSeconds / 3600;
                int minutes = (totalSeconds % 3600) / 60;
                int seconds = totalSeconds % 60;
                return $"{hours}h {minutes:D2}m {seconds:D2}s";
            }
            if (totalSeconds >= 60)
            {
                int minutes = totalSeconds / 60;
                int seconds = totalSeconds % 60;
                return $"{minutes}m {seconds:D2}s";
            }
            return $"{totalSeconds}s";
        }

        private void DrawFlatText(string text, float x, float y)
        {
            Function.Call(Hash.SET_TEXT_FONT, 4);
            Function.Call(Hash.SET_TEXT_SCALE, 0.7f, 0.7f);
            Function.Call(Hash.SET_TEXT_COLOUR, 255, 255, 255, 255);
            Function.Call(Hash.SET_TEXT_CENTRE, true);
            Function.Call(Hash.SET_TEXT_OUTLINE);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, x, y);
        }

        private void DrawDeathCount(int deaths, float y)
        {
            Function.Call(Hash.SET_TEXT_FONT, 7);
            Function.Call(Hash.SET_TEXT_SCALE, 0.7f, 0.7f);
            Function.Call(Hash.SET_TEXT_COLOUR, 255, 50, 50, 255);
            Function.Call(Hash.SET_TEXT_CENTRE, true);
            Function.Call(Hash.SET_TEXT_OUTLINE);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, $"Morts : {deaths}");
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, uiX, y);
        }

        private void DrawBonusInfo(float y)
        {
            // Truncated to whole seconds; once the end time has passed the value can go negative
            // and shows through FormatTime as "-Ns".
            int timeRemaining = (int)(bonusEndTime - DateTime.Now).TotalSeconds;

            Function.Call(Hash.SET_TEXT_FONT, 4);
            Function.Call(Hash.SET_TEXT_SCALE, 0.7f, 0.7f);
            Function.Call(Hash.SET_TEXT_COLOUR, 255, 215, 0, 255);
            Function.Call(Hash.SET_TEXT_CENTRE, true);
            Function.Call(Hash.SET_TEXT_OUTLINE);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, $"Bonus : {FormatTime(timeRemaining)} (x {currentBonusLevel})");
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, uiX, y);
        }

        /// <summary>
        /// A weighted mean of the last three samples, where newer samples weigh more (weights i+1
        /// over n). Samples 10, 20 and 30 km/h have weights 1/3, 2/3 and 1, which gives 46.67 / 2 ≈
        /// 23.3 km/h.
        /// </summary>
        private float GetPlayerSpeedKmh()
        {
            Vector3 velocity = Game.Player.Character.Velocity;
            float speedMs = velocity.Length();
            float speedKmh = speedMs * 3.6f;

            speedHistory.Add(speedKmh);
            if (speedHistory.Count > speedSmoothingWindow)
                speedHistory.RemoveAt(0);

            float totalWeight = 0f;
            float weightedSum = 0f;
            for (int i = 0; i < speedHistory.Count; i++)
            {
                float weight = (i + 1.0f) / speedHistory.Count;
                weightedSum += speedHistory[i] * weight;
                totalWeight += weight;
            }

            return speedHistory.Count > 0 ? weightedSum / totalWeight : speedKmh;
        }

        private void DrawGPSDistance(float y)
        {
            if (keyBindings.ShowGpsDistance && isWaypointSet && licenceStatus == "1")
            {
                // Values are recomputed at most every 0.03 s; between updates the cached strings
                // are drawn again.
                if ((DateTime.Now - lastGpsUpdate).TotalSeconds >= gpsUpdateInterval)
                {
                    float distance = CalculateGPSDistance(Game.Player.Character.Position, chiliadPosition);
                    float speed = GetPlayerSpeedKmh();
                    
                    // A zero distance means no active waypoint, in which case the previous text
                    // stays in the cache.
                    if (distance > 0)
                    {
                        string distText = distance >= 1000 ? 
                            $"{distance / 1000:F1} km" : $"{distance:F1} m";
                        string speedText = $"{(int)Math.Round(speed)} km/h";
                        string etaText = "";
                        
                        if (keyBindings.ShowETA && speed > 1f)
                        {
                            // Speed is converted back to m/s for the ETA: 900 m at 54 km/h (15
                            // m/s) is 60 s, which shows as "1m 0s".
                            int seconds = (int)(distance / (speed / 3.6f));
                            if (seconds >= 3600)
                                etaText = $"{seconds / 3600}h {(seconds % 3600 / 60)}m";
                            else if (seconds >= 60)
                                etaText = $"{seconds / 60}m {seconds % 60}s";
                            else
                                etaText = $"{seconds}s";
                        }
                        
                        cachedGpsData = new string[] { distText, speedText, etaText };
                        lastGpsUpdate = DateTime.Now;
                    }
                }

                float lineHeight = 0.035f;
                float currentY = y;

                Function.Call(Hash.SET_TEXT_FONT, 7);
                Function.Call(Hash.SET_TEXT_SCALE, 0.65f, 0.65f);
                Function.Call(Hash.SET_TEXT_COLOUR, 0, 255, 0, 255);
                Function.Call(Hash.SET_TEXT_CENTRE, true);
                Function.Call(Hash.SET_TEXT_OUTLINE);
                Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, "[GPS] " + cachedGpsData[0]);
                Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, uiX, currentY);
                currentY += lineHeight;

                Function.Call(Hash.SET_TEXT_FONT, 7);
                Function.Call(Hash.SET_TEXT_SCALE, 0.65f, 0.65f);
                Function.Call(Hash.SET_TEXT_COLOUR, 0, 255, 0, 255);
                Function.Call(Hash.SET_TEXT_CENTRE, true);
                Function.Call(Hash.SET_TEXT_OUTLINE);
                Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, cachedGpsData[1]);
                Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, uiX, currentY);

                // The ETA line is drawn only when ShowETA produced text, which needs speed above 1
                // km/h.
                if (!string.IsNullOrEmpty(cachedGpsData[2]))
                {
                    currentY += lineHeight;
                    Function.Call(Hash.SET_TEXT_FONT, 7);
                    Function.Call(Hash.SET_TEXT_SCALE, 0.65f, 0.65f);
                    Function.Call(Hash.SET_TEXT_COLOUR, 0, 255, 0, 255);
                    Function.Call(Hash.SET_TEXT_CENTRE, true);
                    Function.Call(Hash.SET_TEXT_OUTLINE);
                    Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
                    Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, "ETA: " + cachedGpsData[2]);
                    Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, uiX, currentY);
                }
            }     
        }

        private void DrawSupportText(float y)
        {
            // Repeats the check its callers already make, so calling it with showSupportText false
            // draws nothing.
            if (showSupportText)
            {
                Function.Call(Hash.SET_TEXT_FONT, 4);
                Function.Call(Hash.SET_TEXT_SCALE, 0.5f, 0.5f);
                Function.Call(Hash.SET_TEXT_COLOUR, 255, 255, 0, 200);
                Function.Call(Hash.SET_TEXT_CENTRE, true);
                Function.Call(Hash.SET_TEXT_OUTLINE);
                Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
                Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, "garsalor.example");
                Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, uiX, y);
            }
        }

        private float CalculateGPSDistance(Vector3 from, Vector3 to)
        {
            // Returns 0 when no waypoint is active, and DrawGPSDistance treats that as "keep the
            // old text".
            if (!Function.Call<bool>(Hash.IS_WAYPOINT_ACTIVE)) return 0f;
            
            // Inside the 0.03-second window the last result is returned whatever `from` and `to`
            // are this time.
            if ((DateTime.Now - lastDistanceUpdate).TotalSeconds < distanceCacheDuration)
            {
                return lastCalculatedDistance;
            }
            
            float standardDistance = from.DistanceTo(to);
            
            try
            {
                float routeDistance = Function.Call<float>(
                    Hash.CALCULATE_TRAVEL_DISTANCE_BETWEEN_POINTS, 
                    from.X, from.Y, from.Z, to.X, to.Y, to.Z);

                // A route length is accepted only when it is strictly between 0 and 100000.
                // Anything else, including an exception from the call, falls back to the
                // straight-line distance.
                if (routeDistance > 0 && routeDistance < 100000)
                {
                    lastCalculatedDistance = routeDistance;
                    lastDistanceUpdate = DateTime.Now;
                    return routeDistance;
                }
            }
            catch { }

            lastCalculatedDistance = standardDistance;
            lastDistanceUpdate = DateTime.Now;
            return standardDistance;
        }

        private void CheckVehicleChange()
        {
            // Does nothing unless smoke or fuel is enabled, so lastVehicle is not tracked while
            // both are off.
            if (!keyBindings.SmokeEffect && !keyBindings.FuelEnabled) return;

            Ped player = Game.Player.Character;
            Vehicle currentVehicle = player.IsInVehicle() ? player.CurrentVehicle : null;
            
            if (currentVehicle != lastVehicle)
            {
                // Effects fire only if more than one second has passed since they last fired.
                if ((DateTime.Now - lastVehicleChangeTime).TotalMilliseconds > 1000)
                {
                    // Entering any vehicle with a paid licence and fuel enabled refills the tank
                    // to 100, so switching cars acts as a free refuel.
                    if (keyBindings.FuelEnabled && licenceStatus == "1" && currentVehicle != null)
                    {
                        currentFuel = 100f;
                    }

                    // Smoke appears at the new vehicle when entering or switching, and at the
                    // player when leaving one.
                    if (keyBindings.SmokeEffect && currentVehicle != null)
                    {
                        CreateSmokeEffect(currentVehicle.Position);
                    }
                    else if (keyBindings.SmokeEffect && lastVehicle != null)
                    {
                        CreateSmokeEffect(player.Position);
                    }
                    lastVehicleChangeTime = DateTime.Now;
                }
                // Updated even when the debounce blocked the effects, so a change within a second
                // is recorded without smoke or refuel.
                lastVehicle = currentVehicle;
            }
        }

        /// <summary>
        /// Effet de fumée à la position donnée
        /// </summary>
        private void CreateSmokeEffect(Vector3 position)
        {
            try
            {
                // All five particle assets are requested each time. The effects below play only
                // for the assets that report loaded after the wait.
                string[] particleDicts = { 
                    "scr_agencyheistb",
                    "scr_ornate_heist",
                    "core",
                    "scr_trevor1",
                    "scr_martin1"
                };
                
                foreach (string dict in particleDicts)
                {
                    Function.Call(Hash.REQUEST_NAMED_PTFX_ASSET, dict);
                }
                
                // Script.Wait pauses this script for 150 ms, and the calling frame with it. Assets
                // that take longer to load are simply skipped this time.
                Script.Wait(150);
                
                if (Function.Call<bool>(Hash.HAS_NAMED_PTFX_ASSET_LOADED, "core"))
                {
                    Function.Call(Hash.USE_PARTICLE_FX_ASSET, "core");
                    
                    Function.Call(Hash.START_PARTICLE_FX_NON_LOOPED_AT_COORD, 
                        "ent_dst_smoke_large", 
                        position.X, position.Y, position.Z + 0.2f,
                        0.0f, 0.0f, 0.0f, 
                        6.5f,
                        false, false, false, false);
                    
                    Function.Call(Hash.START_PARTICLE_FX_NON_LOOPED_AT_COORD, 
                        "ent_dst_smoke", 
                        position.X, position.Y, position.Z + 1.5f,
                        0.0f, 0.0f, 0.0f, 
                        4.8f,
                        false, false, false, false);
                }
                
                if (Function.Call<bool>(Hash.HAS_NAMED_PTFX_ASSET_LOADED, "scr_agencyheistb"))
                {
                    Function.Call(Hash.USE_PARTICLE_FX_ASSET, "scr_agencyheistb");
                    
                    // Six bursts are placed at 60° steps on a 1.8 m circle around the position,
                    // each rotated by its own angle.
                    for (int i = 0; i < 6; i++)
                    {
                        float angle = (i * 60) * (float)(Math.PI / 180);
                        float offsetX = (float)Math.Cos(angle) * 1.8f;
                        float offsetY = (float)Math.Sin(angle) * 1.8f;
                        
                        Function.Call(Hash.START_PARTICLE_FX_NON_LOOPED_AT_COORD, 
                            "scr_agency3b_elec_box", 
                            position.X + offsetX, position.Y + offsetY, position.Z + 0.3f,
                            0.0f, 0.0f, (float)(i * 60),
                            3.5f,
                            false, false, false, false);
                    }
                }
                
                if (Function.Call<bool>(Hash.HAS_NAMED_PTFX_ASSET_LOADED, "scr_ornate_heist"))
                {
                    Function.Call(Hash.USE_PARTICLE_FX_ASSET, "scr_ornate_heist");
                    
                    Function.Call(Hash.START_PARTICLE_FX_NON_LOOPED_AT_COORD, 
                        "scr_heist_ornate_thermal_burn", 
                        position.X, position.Y, position.Z + 0.8f,
                        0.0f, 0.0f, 0.0f, 
                        4.2f,
                        false, false, false, false);
                }
                
                if (Function.Call<bool>(Hash.HAS_NAMED_PTFX_ASSET_LOADED, "scr_martin1"))
                {
                    Function.Call(Hash.USE_PARTICLE_FX_ASSET, "scr_martin1");
                    
                    Function.Call(Hash.START_PARTICLE_FX_NON_LOOPED_AT_COORD, 
                        "scr_sol1_plane_exhaust", 
                        position.X, position.Y, position.Z + 0.5f,
                        0.0f, 0.0f, 0.0f, 
                        3.8f,
                        false, false, false, false);
                }
                
                if (Function.Call<bool>(Hash.HAS_NAMED_PTFX_ASSET_LOADED, "scr_trevor1"))
                {
                    Function.Call(Hash.USE_PARTICLE_FX_ASSET, "scr_trevor1");
                    
                    Function.Call(Hash.START_PARTICLE_FX_NON_LOOPED_AT_COORD, 
                        "scr_trev1_trailer_boosh", 
                        position.X, position.Y, position.Z,
                        0.0f, 0.0f, 0.0f, 
                        5.2f,
                        false, false, false, false);
                }
                
                // Both sounds play at the position whatever particle assets loaded, with ranges of
                // 40 and 25.
                Function.Call(Hash.PLAY_SOUND_FROM_COORD, -1, "DISAPPEAR",
                    position.X, position.Y, position.Z, "GTAO_FM_Events_Soundset", false, 40.0f, false);
                
                Function.Call(Hash.PLAY_SOUND_FROM_COORD, -1, "Steam",
                    position.X, position.Y, position.Z, "MG_WEAPON_SHOP_SOUNDSET", false, 25.0f, false);
                    
            }
            catch (Exception ex)
            {
                Notification.Show("Erreur effet fumée : " + ex.Message);
            }
        }

        /// <summary>
        /// Téléporte le joueur
        /// </summary>
        private void OnTeleportRequested(string location)
        {
            if (scriptStopped) return;
            
            // Matching is case-insensitive. Names other than "chiliad" and "airport" are ignored
            // without a message.
            switch (location.ToLower())
            {
                case"chiliad":
                
                    Game.Player.Character.Position = chiliadPosition;
                    Notification.Show("Téléporté au Mont Chiliad.");
                break;

                case "airport":   
                    Game.Player.Character.Position = airportPosition;
                    Notification.Show("Téléporté à l'aéroport.");
                break;
            }
        }
        
        /// <summary>
        /// Demande un bonus (incrémenter ou définir)
        /// </summary>
        private void OnBonusRequested()
        {
            // Without a token the request is ignored silently, since every path ends in a server
            // call.
            if (scriptStopped || string.IsNullOrEmpty(token)) return;
            
            int newBonusLevel;
            
            // Increment mode steps from the current level, while set mode jumps straight to
            // bonusValeur.
            if (bonusMode.ToLower() == "incrementer")
            {
                newBonusLevel = CalculateNextBonusLevel(currentBonusLevel, bonusValeur);
            }
            else
            {
                newBonusLevel = bonusValeur;
            }
            
            // A level of 1 or less switches the bonus off, for example set mode with bonusValeur
            // 1, or increment mode from level 1 with a step of 1.
            if (newBonusLevel <= 1)
            {
                isBonusActive = false;
                currentBonusLevel = 1;
                CallUrl(bonusEndUrl + token);
                Notification.Show("Bonus désactivé (Niveau 1)");
                return;
            }
            
            TimeSpan newBonusDuration = bonusDuration;
            
            // Time increment mode adds one period to a running bonus; time restart mode sets the
            // end to now plus one period.
            if (bonusTempsMode.ToLower() == "incrementer")
            {
                if (isBonusActive)
                {
                    bonusEndTime = bonusEndTime.Add(newBonusDuration);
                }
                else
                {
                    bonusEndTime = DateTime.Now + newBonusDuration;
                    isBonusActive = true;
                }
            }
            else
            {
                bonusEndTime = DateTime.Now + newBonusDuration;
                isBonusActive = true;
            }
            
            currentBonusLevel = newBonusLevel;
            // The server is told the new level with the bonus-start URL.
            CallUrl(bonusStartUrl + newBonusLevel + "&token=" + token);
            
            // The message shows one period's length, not the total time left after stacking.
            int totalBonusSeconds = (int)newBonusDuration.TotalSeconds;
            string modeText = bonusMode.ToLower() == "incrementer" ? "incrémenté" : "défini";
            string tempsText = bonusTempsMode.ToLower() == "incrementer" ? "ajouté" : "réinitialisé";
            
            Notification.Show($"Bonus {modeText} : x {currentBonusLevel}, temps {tempsText} à {FormatTime(totalBonusSeconds)} !");
        }
        
        /// <summary>
        /// Demande une décrémentation du bonus
        /// </summary>
        private void OnBonusDecrementRequested()
        {
            if (scriptStopped || string.IsNullOrEmpty(token)) return;
            
            // Already at level 1: the bonus is switched off on the server as well.
            if (currentBonusLevel <= 1)
            {
                isBonusActive = false;
                currentBonusLevel = 1;
                CallUrl(bonusEndUrl + token);
                Notification.Show("Bonus désactivé (Niveau 1)");
                return;
            }
            
            // The level drops by bonusValeur, and anything at or below the step lands on 1, which
            // switches the bonus off.
            int newBonusLevel = CalculatePreviousBonusLevel(currentBonusLevel, bonusValeur);
            
            if (newBonusLevel <= 1)
            {
                isBonusActive = false;
                currentBonusLevel = 1;
                CallUrl(bonusEndUrl + token);
                Notification.Show("Bonus désactivé (Niveau 1)");
                return;
            }
            
            currentBonusLevel = newBonusLevel;
            CallUrl(bonusStartUrl + newBonusLevel + "&token=" + token);
            
            // In time increment mode a decrement also adds a period to a running bonus; otherwise
            // the end time is unchanged.
            if (bonusTempsMode.ToLower() == "incrementer" && isBonusActive)
            {
                bonusEndTime = bonusEndTime.Add(bonusDuration);
                Notification.Show($"Bonus réduit au niveau {currentBonusLevel}, temps ajouté !");
            }
            else
            {
                Notification.Show($"Bonus réduit au niveau {currentBonusLevel} !");
            }
        }
        
        /// <summary>
        /// Calcule le prochain niveau de bonus (incrémentation)
        /// </summary>
        private int CalculateNextBonusLevel(int currentLevel, int increment)
        {
            // From level 1 the first step jumps to the step value itself rather than 1 + step.
            // With step 2 this gives 1 → 2 → 4 → 6.
            if (currentLevel == 1)
            {
                return increment;
            }
            return currentLevel + increment;
        }
        
        /// <summary>
        /// Calcule le niveau de bonus précédent (décrémentation)
        /// </summary>
        private int CalculatePreviousBonusLevel(int currentLevel, int increment)
        {
            // Mirrors the increment: with step 2, 6 → 4 → 2 → 1, because 2 is not above the step.
            if (currentLevel <= increment)
            {
                return 1;
            }
            return currentLevel - increment;
        }

        /// <summary>
        /// Demande une mise en prison
        /// </summary>
        private void OnPrisonRequested()
        {
            if (scriptStopped) return;
            
            if (licenceStatus != "1")
            {
                Notification.Show("Prison disponible uniquement avec licence payante.");
                return;
            }
            
            // While the arena runs, the request is kept and EndArena serves it later. Several
            // requests during one arena collapse into one.
            if (isInArena)
            {
                pendingPrisonRequest = true;
                Notification.Show("Demande de prison enregistrée. Vous serez téléporté après l'arène.");
                return;
            }

            if (!isInPrison)
            {
                // The pre-prison position is saved only on the first request of a stay, so
                // extensions do not overwrite it.
                originalPosition = Game.Player.Character.Position;
                Game.Player.Character.Position = prisonPosition;
                
                if (keyBindings.PrisonInvincibility)
                {
                    Game.Player.Character.IsInvincible = true;
                }
                
                prisonStartTime = DateTime.Now;
                totalPrisonTime = prisonDurationSeconds;
                isInPrison = true;
                Notification.Show($"Tu es en prison pour {prisonDurationSeconds} secondes !");
            }
            else
            {
                // Each extra request adds prisonDurationSeconds to the running total without
                // changing the start time.
                totalPrisonTime += prisonDurationSeconds;
                Notification.Show($"Temps de prison ajouté ! Total : {totalPrisonTime} secondes !");
            }
        }
        
        private void OnPrisonRelease()
        {
            if (scriptStopped || !isInPrison) return;
            
            if (licenceStatus != "1")
            {
                Notification.Show("Libération de prison disponible uniquement avec licence payante.");
                return;
            }
            
            // The player returns to the position saved at the start of the stay.
            Game.Player.Character.Position = originalPosition;
            
            if (keyBindings.PrisonInvincibility)
            {
                Game.Player.Character.IsInvincible = false;
            }
            
            isInPrison = false;
            totalPrisonTime = 0;
            Notification.Show("Tu as été libéré de prison !");
            
            // A request queued during the stay is handled now, with the same licence checks as a
            // fresh request.
            if (pendingArenaRequest)
            {
                pendingArenaRequest = false;
                OnArenaRequested();
            }
        }

        /// <summary>
        /// Demande une téléportation à l'arène
        /// </summary>
        private void OnArenaRequested()
        {
            if (scriptStopped) return;
            
            if (licenceStatus != "1")
            {
                Notification.Show("Arène disponible uniquement avec licence payante.");
                return;
            }
            
            // While jailed, the request is kept and OnPrisonRelease serves it later.
            if (isInPrison)
            {
                pendingArenaRequest = true;
                Notification.Show("Demande d'arène enregistrée. Vous serez téléporté après la prison.");
                return;
            }

            // A request during an arena adds NbPoliciers more enemies and raises both the live
            // count and the total shown.
            if (isInArena)
            {
                int additionalPolice = keyBindings.NbPoliciers;
                nbPoliciers += additionalPolice;
                initialPoliciers += additionalPolice;
                SpawnArenaEnemies(additionalPolice);
                Notification.Show($"Ajout de {additionalPolice} policiers à l'arène ! Total à tuer : {nbPoliciers}");
            }
            else
            {
                // The position is saved only when a new arena starts; EndArena returns the player
                // there.
                arenaOriginalPosition = Game.Player.Character.Position;
                Game.Player.Character.Position = arenaPosition;
                nbPoliciers = keyBindings.NbPoliciers;
                initialPoliciers = nbPoliciers;
                isInArena = true;
                arenaStartTime = DateTime.Now;
                SpawnArenaEnemies(nbPoliciers);
                Notification.Show($"Arène démarrée ! Tue {nbPoliciers} policiers !");
            }
        }
        
        /// <summary>
        /// Libère manuellement de l'arène
        /// </summary>
        private void OnArenaRelease()
        {
            if (scriptStopped || !isInArena) return;
            
            if (licenceStatus != "1")
            {
                Notification.Show("Libération de l'arène disponible uniquement avec licence payante.");
                return;
            }
            
            EndArena();
            Notification.Show("Arène quittée manuellement !");
        }
        
        /// <summary>
        /// Fait apparaître les ennemis dans l'arène
        /// </summary>
        private void SpawnArenaEnemies(int numberOfCops = -1)
        {
            // The −1 default means "spawn nbPoliciers enemies"; the callers here always pass an
            // explicit count.
            int actualNumberOfCops = numberOfCops == -1 ? nbPoliciers : numberOfCops;
            Random random = new Random();
            int modelHash = Function.Call<int>(Hash.GET_HASH_KEY, "s_m_y_cop_01");
            Function.Call(Hash.REQUEST_MODEL, modelHash);

            // Polls every 50 ms until the model is loaded.
            while (!Function.Call<bool>(Hash.HAS_MODEL_LOADED, modelHash))
            {
                Script.Wait(50);
            }

            for (int i = 0; i < actualNumberOfCops; i++)
            {
                // The offsets are uniform over a square of ±arenaRadius on X and Y, at the arena's
                // own height.
                Vector3 randomPos = arenaPosition + new Vector3(
                    (float)(random.NextDouble() * arenaRadius * 2 - arenaRadius),
                    (float)(random.NextDouble() * arenaRadius * 2 - arenaRadius),
                    0);

                Ped enemy = World.CreatePed(new Model(modelHash), randomPos, 0);
                if (enemy != null && enemy.Exists())
                {
                    // Each enemy is told to fight the player and is given a pistol with 9999
                    // rounds; only peds that exist are tracked.
                    enemy.Task.FightAgainst(Game.Player.Character);
                    enemy.IsEnemy = true;
                    Function.Call(Hash.SET_PED_COMBAT_ABILITY, enemy, 2);
                    Function.Call(Hash.SET_PED_COMBAT_RANGE, enemy, 2);
                    Function.Call(Hash.GIVE_WEAPON_TO_PED, enemy, Function.Call<int>(Hash.GET_HASH_KEY, "WEAPON_PISTOL"), 9999, false, true);
                    arenaEnemies.Add(enemy);
                }
            }
            // The model is released once spawning ends; the peds already created keep it.
            Function.Call(Hash.SET_MODEL_AS_NO_LONGER_NEEDED, modelHash);
        }
        
        /// <summary>
        /// Met à jour l'état de l'arène
        /// </summary>
        private void UpdateArena()
        {
            // After pruning, nbPoliciers holds the number of live tracked peds with the
            // s_m_y_cop_01 model; dead or vanished peds are removed from the list and deleted.
            int aliveCops = 0;
            List<Ped> deadEnemies = new List<Ped>();

            foreach (Ped enemy in arenaEnemies)
            {
                if (enemy != null && enemy.Exists())
                {
                    if (!enemy.IsAlive)
                    {
                        deadEnemies.Add(enemy);
                        if (enemy.Model.Hash == Function.Call<int>(Hash.GET_HASH_KEY, "s_m_y_cop_01"))
                        {
                            nbPoliciers--;
                        }
                    }
                    else
                    {
                        if (enemy.Model.Hash == Function.Call<int>(Hash.GET_HASH_KEY, "s_m_y_cop_01"))
                        {
                            aliveCops++;
                        }
                    }
                }
                else
                {
                    deadEnemies.Add(enemy);
                }
            }

            foreach (Ped deadEnemy in deadEnemies)
            {
                // Removal happens in a second pass because the list cannot change while the loop
                // above is enumerating it.
                arenaEnemies.Remove(deadEnemy);
                if (deadEnemy != null && deadEnemy.Exists())
                {
                    deadEnemy.Delete();
                }
            }

            nbPoliciers = aliveCops;
        }
        
        /// <summary>
        /// Termine l'arène
        /// </summary>
        private void EndArena()
        {
            // Deletes every tracked ped, whether alive or dead, so a manual release leaves no
            // enemies behind.
            foreach (Ped enemy in arenaEnemies)
            {
                if (enemy != null && enemy.Exists())
                {
                    enemy.Delete();
                }
            }
            arenaEnemies.Clear();
            
            // Returns the player to the position saved when the arena started.
            Game.Player.Character.Position = arenaOriginalPosition;
            isInArena = false;
            nbPoliciers = 0;
            initialPoliciers = 0;
            Notification.Show("Arène terminée ! Tous les ennemis sont morts !");
            
            // A prison request queued during the arena is served now, with the usual licence and
            // state checks.
            if (pendingPrisonRequest)
            {
                pendingPrisonRequest = false;
                OnPrisonRequested();
            }
        }

        /// <summary>
        /// Recharge la configuration
        /// </summary>
        private void OnConfigChanged()
        {
            if (scriptStopped) return;
            
            // Reload order mirrors startup: configuration, token, then licence. CheckLicence
            // already reapplies restrictions for "0" or "1", and the call below covers every other
            // status.
            keyBindings.Load();
            LoadToken();
            CheckLicence();
            
            bonusMode = keyBindings.BonusMode;
            bonusTempsMode = keyBindings.BonusTempsMode;
            bonusValeur = keyBindings.BonusValeur;
            // The level goes back to 1 without touching isBonusActive or bonusEndTime.
            currentBonusLevel = 1;
            
            ApplyLicenseRestrictions();
            Notification.Show("Configuration et licence mises à jour !");
        }

        /// <summary>
        /// Définit l'objectif
        /// </summary>
        private void OnObjectifSet(int objectif)
        {
            if (scriptStopped || string.IsNullOrEmpty(token)) return;
            
            // Sends the objective value; nothing local changes.
            CallUrl(objectifUrl + objectif + "&token=" + token);
            Notification.Show($"Objectif défini : {objectif}");
        }

        /// <summary>
        /// Définit le nombre de wins
        /// </summary>
        private void OnWinSet(int win)
        {
            if (scriptStopped || string.IsNullOrEmpty(token)) return;
            
            // Three requests in order: zero the wins, end the bonus, then set the new count. The
            // local bonus is cleared to match.
            CallUrl(zeroWinUrl + token);
            CallUrl(bonusEndUrl + token);
            isBonusActive = false;
            currentBonusLevel = 1;
            CallUrl(winUrl + win + "&token=" + token);
            Notification.Show($"Win défini : {win}");
        }

        /// <summary>
        /// Définit le nombre de morts
        /// </summary>
        private void OnDeathCountSet(int deaths)
        {
            if (scriptStopped) return;
            
            // Changes only the local counter; nothing is sent to the server.
            deathCount = deaths;
            Notification.Show($"Nombre de morts défini : {deaths}");
        }

        /// <summary>
        /// Démarre un timer
        /// </summary>
        private void StartTimer()
        {
            if (scriptStopped || string.IsNullOrEmpty(token))
            {
                // A missing token blocks the start. OnTick calls this again on every frame spent
                // in the circle, so the message repeats.
                if (!scriptStopped)
                {
                    Notification.Show("Token manquant. Impossible de démarrer.");
                }
                return;
            }
            
            isTimerActive = true;
            // The countdown starts at the full length; OnTick subtracts one per elapsed second.
            remainingTime = timerSeconds;
            lastSecondUpdate = DateTime.Now;
            Notification.Show($"Défi démarré ! Restez {timerSeconds}s dans le cercle.");
        }

        /// <summary>
        /// Annule le timer
        /// </summary>
        private void CancelTimer()
        {
            if (scriptStopped) return;
            
            isTimerActive = false;
            Notification.Show("Défi annulé. Sorti du cercle.");
        }

        /// <summary>
        /// Complète le timer
        /// </summary>
        private void CompleteTimer()
        {
            if (scriptStopped) return;
            
            // The flag is cleared before the teleport so the next frame does not see an active
            // timer outside the circle.
            isTimerActive = false;
            Notification.Show("Défi réussi ! Téléportation...");
            Game.Player.Character.Position = airportPosition;
            lastWinTime = DateTime.Now;
            // The win request is sent after the teleport and blocks for up to 5 seconds.
            CallUrl(addWinUrl + token);
        }

        /// <summary>
        /// Envoie une requête HTTP
        /// </summary>
        private void CallUrl(string fullUrl)
        {
            // Synchronous GET with a 5-second timeout on the calling thread, so a slow server
            // stalls the frame or key handler that made the call. The body is ignored and only the
            // status code is shown.
            if (scriptStopped) return;
            
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ToServerUrl(fullUrl));
                req.Method = "GET";
                req.Timeout = 5000;
                using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                {
                    Notification.Show($"Requête envoyée (code {(int)response.StatusCode})");
                }
            }
            catch (Exception ex)
            {
                // Connection failures, timeouts and non-success status codes all land here as a
                // message; callers are not told.
                Notification.Show($"Erreur accès URL : {ex.Message}");
            }
        }

        /// <summary>
        /// Adresse sur le serveur de SERVER_URL (chemin et paramètres inchangés)
        /// </summary>
        private string ToServerUrl(string url)
        {
            // Keeps the path and query of `url` and replaces its scheme and host with ServerUrl. A
            // trailing slash on ServerUrl is trimmed because PathAndQuery starts with one. A
            // malformed `url` throws, which the callers' try blocks catch.
            return keyBindings.ServerUrl.TrimEnd('/') + new Uri(url).PathAndQuery;
        }

        /// <summary>
        /// A black copy at alpha 180, offset 0.002 right and down, is drawn first and the white
        /// text over it, centred on uiX.
        /// </summary>
        private void DrawStyledCenteredText(string text, float y)
        {
            Function.Call(Hash.SET_TEXT_FONT, 7);
            Function.Call(Hash.SET_TEXT_SCALE, 0.8f, 0.8f);
            Function.Call(Hash.SET_TEXT_COLOUR, 0, 0, 0, 180);
            Function.Call(Hash.SET_TEXT_CENTRE, true);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, uiX + 0.002f, y + 0.002f);

            Function.Call(Hash.SET_TEXT_FONT, 7);
            Function.Call(Hash.SET_TEXT_SCALE, 0.8f, 0.8f);
            Function.Call(Hash.SET_TEXT_COLOUR, 255, 255, 255, 255);
            Function.Call(Hash.SET_TEXT_CENTRE, true);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, uiX, y);
        }

        /// <summary>
        /// Représente un commentaire TikTok pour l'affichage
        /// </summary>
        public class TikTokComment
        {
            /// <summary>
            /// Text is stored as received; DrawCommentText shortens it only at draw time.
            /// </summary>
            public string Text { get; set; }
            /// <summary>
            /// Stamped at construction. It drives the fade in DrawTikTokComments and the expiry in
            /// ProcessTikTokComments.
            /// </summary>
            public DateTime DisplayTime { get; set; }

            public TikTokComment(string text)
            {
                Text = text;
                DisplayTime = DateTime.Now;
            }
        }
    }
}
