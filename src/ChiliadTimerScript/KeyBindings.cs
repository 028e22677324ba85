/*
 * Reads a plain-text file of KEY=value lines and copies each recognised value into the matching
 * public property. Every property starts with a built-in default, so the rest of the script has
 * usable values even without a file. Load resolves the file against the process's current
 * directory and reads every line up front. It then sends each line through one switch on the
 * upper-cased key name. Each setting has its own parse rule: key names go through Enum.TryParse,
 * numbers through TryParse with optional range checks, flags through a "true" test and the two
 * mode strings through an allow-list. Success, a missing file and any caught error are all
 * reported with an in-game notification.
 */
using System;
using System.IO;
using GTA;
using GTA.UI;
using System.Windows.Forms;
using System.Linq;
using System.Globalization;

namespace ChiliadTimerScript
{
    /// <summary>
    /// Holds every tunable setting of the script, not only key bindings. All setters except
    /// FuelEnabled are private, so only Load changes them from this class, and a value keeps its
    /// initializer until a valid line for it is read.
    /// </summary>
    public class KeyBindings
    {
        /// <summary>
        /// Relative path, so the file that is read depends on the process working directory. Both
        /// the existence check and the read in Load resolve it the same way; the absolute form is
        /// only built for the notification text.
        /// </summary>
        private readonly string configPath = "./Scripts/WinStreamConfig.txt";

        // Touches standards de l'application
        public Keys TpKey { get; private set; } = Keys.F9;
        public Keys BonusKey { get; private set; } = Keys.F11;
        public Keys BonusDecrementKey { get; private set; } = Keys.F6;
        public Keys PrisonKey { get; private set; } = Keys.F12;
        public Keys MenuKey { get; private set; } = Keys.F10;
        public Keys GpsKey { get; private set; } = Keys.F4;
        public Keys PrisonReleaseKey { get; private set; } = Keys.F8;
        public Keys ArenaKey { get; private set; } = Keys.F7;
        public Keys ArenaReleaseKey { get; private set; } = Keys.F5;
        public Keys InvincibilityKey { get; private set; } = Keys.F2;
        public Keys DanceKey { get; private set; } = Keys.F3;
        public Keys StopDanceKey { get; private set; } = Keys.Delete;
        public Keys CloserTpKey { get; private set; } = Keys.F2;
        public Keys FartherTpKey { get; private set; } = Keys.F3;
        public Keys FuelFillKey { get; private set; } = Keys.Add; // Touche + du clavier numérique
        public Keys FuelEmptyKey { get; private set; } = Keys.Subtract; // Touche - du clavier numérique
        public Keys ResetBonusKey { get; private set; } = Keys.OemQuestion; // Touche pour remettre les bonus à 0
        /// <summary>
        /// Load parses this with the invariant culture and applies no range check, so the file must
        /// use a dot as the decimal separator, and zero or negative distances are stored as
        /// written.
        /// </summary>
        public float TpDistanceMeters { get; private set; } = 100.0f;
        public bool PrisonInvincibility { get; private set; } = true;
        /// <summary>
        /// This count and the duration values below go through int.TryParse with no bounds, so a
        /// line such as TIMER_SECONDS=-5 stores -5. Only a value that fails to parse keeps the
        /// current one.
        /// </summary>
        public int NbPoliciers { get; private set; } = 3;
        public int TimerSeconds { get; private set; } = 15;
        public int PrisonDuration { get; private set; } = 60;
        public int BonusDuration { get; private set; } = 300;
        public int InvincibilityDuration { get; private set; } = 15;
        public bool SmokeEffect { get; private set; } = true;
        public bool ShowSupport { get; private set; } = false;
        public bool ShowGpsDistance { get; private set; } = true;
        public bool ShowETA { get; private set; } = true;
        /// <summary>
        /// Accepted only when strictly positive, so BONUS_VALEUR=0 or a negative number leaves the
        /// previous value in place.
        /// </summary>
        public int BonusValeur { get; private set; } = 2;
        /// <summary>
        /// Load stores this lower-cased and only if it is "incrementer" or "fixe", so readers can
        /// compare against those two exact strings. BonusTempsMode follows the same rule.
        /// </summary>
        public string BonusMode { get; private set; } = "incrementer";
        public string BonusTempsMode { get; private set; } = "incrementer";
        /// <summary>
        /// Load only accepts values of 1 or more, so the file can never set a level below 1.
        /// </summary>
        public int BonusLevel { get; private set; } = 1;
        
        // Paramètres du webhook
        public bool WebhookEnabled { get; private set; } = true; // activer le webhook HTTP
        /// <summary>
        /// Parsed without a range check, so any integer is stored as written, including numbers
        /// outside the 0 to 65535 TCP port range.
        /// </summary>
        public int WebhookPort { get; private set; } = 8080; // port d'écoute du webhook HTTP
        
        // Adresse du serveur GarsaLor (licence, version, victoires et bonus)
        public string ServerUrl { get; private set; } = "https://garsalor.example";
        
        // Paramètres d'affichage des commentaires
        public float CommentTextSize { get; private set; } = 0.5f; // taille du texte des commentaires (0.5 = petit, 1.0 = normal, 1.5 = grand)
        /// <summary>
        /// Like CommentTextSize, this is parsed with the invariant culture and stored unclamped, so
        /// values outside 0.0 to 1.0 are kept as given.
        /// </summary>
        public float CommentPositionY { get; private set; } = 0.85f; // position Y des commentaires (0.0 = haut de l'écran, 1.0 = bas de l'écran)
        
        // Paramètres du système d'essence
        public bool FuelEnabled { get; set; } = true; // activer le système d'essence
        /// <summary>
        /// Load only replaces this and FuelEmptyPercent with values from 0 to 100 inclusive. For
        /// example, 150 and "25,5" (the comma fails the invariant parse) both keep the current
        /// value.
        /// </summary>
        public float FuelFillPercent { get; private set; } = 25.0f; // pourcentage de remplissage (+)
        public float FuelEmptyPercent { get; private set; } = 25.0f; // pourcentage de vidage (-)
        /// <summary>
        /// Load accepts 0 or more and ignores negative values.
        /// </summary>
        public float FuelConsumptionRate { get; private set; } = 0.05f; // vitesse de consommation par véhicule
        /// <summary>
        /// Load requires a value strictly above zero, so 0 or a negative interval keeps the current
        /// one.
        /// </summary>
        public float FuelConsumptionInterval { get; private set; } = 0.1f; // intervalle de consommation en minutes (0.1 = 6 secondes)
        /// <summary>
        /// Like the other flags, any text other than "true" in any letter case sets this to false.
        /// </summary>
        public bool LoseWinOnDeath { get; private set; } = false; // perdre 1 victoire si on meurt

        /// <summary>
        /// Applies the file on top of the current property values without first restoring defaults.
        /// A second call therefore keeps settings from earlier loads for keys that are absent from
        /// the file. When a key appears several times, the last valid line wins. Exceptions raised
        /// inside the try block are caught and shown as a notification, not passed to the caller.
        /// </summary>
        public void Load()
        {
            try
            {
                // Computed before the existence check so both the missing-file message and the
                // success message can show where the script looked.
                string absoluteConfigPath = Path.GetFullPath(configPath);
                // A missing file is not treated as an error: the method shows a notification and
                // returns, leaving every property at its current value.
                if (!File.Exists(configPath))
                {
                    Notification.Show($"Fichier de configuration manquant : {absoluteConfigPath}");
                    return;
                }

                // The whole file is read before any property is touched. A failure here, such as a
                // locked file or denied access, jumps to the catch with no setting changed.
                var lines = File.ReadAllLines(configPath);
                
                foreach (var line in lines)
                {
                    // Blank lines and lines without "=" are skipped, so the file can hold headings
                    // or notes. A note that does contain "=" still reaches the switch but has no
                    // effect unless its left side matches a known key.
                    if (string.IsNullOrWhiteSpace(line) || !line.Contains("="))
                        continue;
                    
                    var parts = line.Split(new[] { '=' }, 2);
                    if (parts.Length == 2)
                    {
                        // Key names are trimmed and upper-cased, so " tp_key = f9 " matches TP_KEY
                        // with the value "f9". Keys not listed in the switch fall through without
                        // effect.
                        string key = parts[0].Trim().ToUpper();
                        string value = parts[1].Trim();
                        
                        switch (key)
                        {
                            case "TP_KEY":
                                // With ignoreCase set, Enum.TryParse matches Keys member names
                                // such as "F9" or "Delete". It also accepts a numeric string and
                                // yields the Keys value with that number. A name that cannot be
                                // parsed leaves the binding unchanged. Every key case below
                                // follows this same pattern.
                                if (Enum.TryParse(value.ToUpper(), true, out Keys tpKey))
                                    TpKey = tpKey;
                                break;
                                
                            case "BONUS_KEY":
                                if (Enum.TryParse(value.ToUpper(), true, out Keys bonusKey))
                                    BonusKey = bonusKey;
                                break;
                                
                            case "BONUS_DECREMENT_KEY":
                                if (Enum.TryParse(value.ToUpper(), true, out Keys bonusDecrementKey))
                                    BonusDecrementKey = bonusDecrementKey;
                                break;
                                
                            case "PRISON_KEY":
                                if (Enum.TryParse(value.ToUpper(), true, out Keys prisonKey))
                                    PrisonKey = prisonKey;
                                break;
                                
                            case "MENU_KEY":
                                if (Enum.TryParse(value.ToUpper(), true, out Keys menuKey))
                                    MenuKey = menuKey;
                                break;
                                
                            case "GPS_KEY":
                                if (Enum.TryParse(value.ToUpper(), true, out Keys gpsKey))
                                    GpsKey = gpsKey;
                                break;
                                
                            case "PRISON_RELEASE_KEY":
                                if (Enum.TryParse(value.ToUpper(), true, out Keys prisonReleaseKey))
                                    PrisonReleaseKey = prisonReleaseKey;
                                break;
                                
                            case "ARENA_KEY":
                                if (Enum.TryParse(value.ToUpper(), true, out Keys arenaKey))
                                    ArenaKey = arenaKey;
                                break;
                                
                            case "ARENA_RELEASE_KEY":
                                if (Enum.TryParse(value.ToUpper(), true, out Keys arenaReleaseKey))
                                    ArenaReleaseKey = arenaReleaseKey;
                                break;
                                
                            case "INVINCIBILITY_KEY":
                                if (Enum.TryParse(value.ToUpper(), true, out Keys invincibilityKey))
                                    InvincibilityKey = invincibilityKey;
                                break;
                                
                            case "DANCE_KEY":
                                if (Enum.TryParse(value.ToUpper(), true, out Keys danceKey))
                                    DanceKey = danceKey;
                                break;
                                
                            case "STOP_DANCE_KEY":
                                if (Enum.TryParse(value.ToUpper(), true, out Keys stopDanceKey))
                                    StopDanceKey = stopDanceKey;
                                break;
                                
                            case "CLOSER_TP_KEY":
                                if (Enum.TryParse(value.ToUpper(), true, out Keys closerTpKey))
                                    CloserTpKey = closerTpKey;
                                break;
                                
                            case "FARTHER_TP_KEY":
                                if (Enum.TryParse(value.ToUpper(), true, out Keys fartherTpKey))
                                    FartherTpKey = fartherTpKey;
                                break;
                                
                            case "FUEL_FILL_KEY":
                                if (Enum.TryParse(value.ToUpper(), true, out Keys fuelFillKey))
                                    FuelFillKey = fuelFillKey;
                                break;
                                
                            case "FUEL_EMPTY_KEY":
                                if (Enum.TryParse(value.ToUpper(), true, out Keys fuelEmptyKey))
                                    FuelEmptyKey = fuelEmptyKey;
                                break;
                                
                            case "RESET_BONUS_KEY":
                                if (Enum.TryParse(value.ToUpper(), true, out Keys resetBonusKey))
                                    ResetBonusKey = resetBonusKey;
                                break;
                                
                            case "TP_DISTANCE_METERS":
                                // The invariant culture makes "150.5" parse as 150.5 whatever the
                                // Windows locale is. NumberStyles.Float does not allow thousands
                                // separators, so "1,000" is rejected and the distance is kept.
                                if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float distance))
                                    TpDistanceMeters = distance;
                                break;
                                
                            case "PRISON_INVINCIBILITY":
                                // Unlike the numeric cases, a flag is overwritten by every line
                                // for its key. "TRUE" or "true" gives true, and anything else,
                                // including "1" or "yes", gives false.
                                PrisonInvincibility = value.ToUpper() == "TRUE";
                                break;
                                
                            case "NB_POLICIERS":
                                // int.TryParse here uses the current culture and the default
                                // integer style. So "3" and "-3" are accepted, while "3.0" fails
                                // and keeps the current value.
                                if (int.TryParse(value, out int nb))
                                    NbPoliciers = nb;
                                break;

                            case "TIMER_SECONDS":
                                if (int.TryParse(value, out int timerSec))
                                    TimerSeconds = timerSec;
                                break;
                                
                            case "PRISON_DURATION":
                                if (int.TryParse(value, out int prisonDuration))
                                    PrisonDuration = prisonDuration;
                                break;
                                
                            case "BONUS_DURATION":
                                if (int.TryParse(value, out int bonusDuration))
                                    BonusDuration = bonusDuration;
                                break;
                                
                            case "INVINCIBILITY_DURATION":
                                if (int.TryParse(value, out int invincibilityDuration))
                                    InvincibilityDuration = invincibilityDuration;
                                break;
                                
                            case "SMOKE_EFFECT":
                                SmokeEffect = value.ToUpper() == "TRUE";
                                break;
                                
                            case "SHOW_SUPPORT":
                                ShowSupport = value.ToUpper() == "TRUE";
                                break;
                                
                            case "SHOW_GPS_DISTANCE":
                                ShowGpsDistance = value.ToUpper() == "TRUE";
                                break;
                                
                            case "SHOW_ETA":
                                ShowETA = value.ToUpper() == "TRUE";
                                break;
                                
                            case "BONUS_VALEUR":
                                if (int.TryParse(value, out int bonusValeur) && bonusValeur > 0)
                                    BonusValeur = bonusValeur;
                                break;
                                
                            case "BONUS_MODE":
                                // The comparison ignores case through ToLower, so "Fixe" is stored
                                // as "fixe". Any other word is ignored and the previous mode
                                // stays.
                                if (value.ToLower() == "incrementer" || value.ToLower() == "fixe")
                                    BonusMode = value.ToLower();
                                break;
                                
                            case "BONUS_TEMPS_MODE":
                                if (value.ToLower() == "incrementer" || value.ToLower() == "fixe")
                                    BonusTempsMode = value.ToLower();
                                break;
                                
                            case "BONUS_LEVEL":
                                if (int.TryParse(value, out int bonusLevel) && bonusLevel >= 1)
                                    BonusLevel = bonusLevel;
                                break;
                                
                            case "WEBHOOK_ENABLED":
                                WebhookEnabled = value.ToUpper() == "TRUE";
                                break;
                                
                            case "WEBHOOK_PORT":
                                if (int.TryParse(value, out int webhookPort))
                                    WebhookPort = webhookPort;
                                break;
                                
                            case "SERVER_URL":
                                // Stored as written after trimming, with no format check, so any
                                // text replaces the current address.
                                ServerUrl = value;
                                break;
                                
                            case "COMMENT_TEXT_SIZE":
                                if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float commentTextSize))
                                    CommentTextSize = commentTextSize;
                                break;
                                
                            case "COMMENT_POSITION_Y":
                                if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float commentPositionY))
                                    CommentPositionY = commentPositionY;
                                break;
                                
                            case "FUEL_ENABLED":
                                FuelEnabled = value.ToUpper() == "TRUE";
                                break;
                                
                            case "FUEL_FILL_PERCENT":
                                // Both the parse and the range test must pass. Because &&
                                // short-circuits, the range is only tested on a successfully
                                // parsed number.
                                if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float fuelFillPercent) && fuelFillPercent >= 0.0f && fuelFillPercent <= 100.0f)
                                    FuelFillPercent = fuelFillPercent;
                                break;
                                
                            case "FUEL_EMPTY_PERCENT":
                                if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float fuelEmptyPercent) && fuelEmptyPercent >= 0.0f && fuelEmptyPercent <= 100.0f)
                                    FuelEmptyPercent = fuelEmptyPercent;
                                break;
                                
                            case "FUEL_CONSUMPTION_RATE":
                                if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float fuelConsumptionRate) && fuelConsumptionRate >= 0.0f)
                                    FuelConsumptionRate = fuelConsumptionRate;
                                break;
                                
                            case "FUEL_CONSUMPTION_INTERVAL":
                                if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float fuelConsumptionInterval) && fuelConsumptionInterval > 0.0f)
                                    FuelConsumptionInterval = fuelConsumptionInterval;
                                break;
                                
                            case "LOSE_WIN_ON_DEATH":
                                LoseWinOnDeath = value.ToUpper() == "TRUE";
                                break;
                        }
                    }
                }
                
                // Shown whenever the loop finishes without an exception, even if no line matched a
                // known key.
                Notification.Show($"Configuration chargée depuis : {absoluteConfigPath}");
            }
            catch (Exception ex)
            {
                // Only the exception message is shown. Any settings assigned before the failure
                // keep their new values.
                Notification.Show($"Erreur lors du chargement de la configuration : {ex.Message}");
            }
        }
    }
}
