/*
 * Draws an in-game overlay menu with six sections and turns keyboard input into events for the
 * host script to handle. HandleInput moves the section and row cursors, runs the selected row
 * through ExecuteCurrentOption, or feeds digits and backspace into the Stats editor. Draw must be
 * called every frame to render the current state. The licence provider gates several actions, with
 * "1" unlocking the paid ones, and Draw relabels those rows to match. Stats rows use a two-press
 * Enter cycle: the first press starts editing at zero, and the second raises that value's event
 * and resets the buffer.
 */
using System;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.UI;
using GTA.Native;

namespace ChiliadTimerScript
{
    public class GameMenu
    {
        /// <summary>
        /// HandleInput and Draw both return early while this is false; Escape clears it, and only
        /// SetVisible sets it.
        /// </summary>
        private bool isVisible = false;
        /// <summary>
        /// Index into sections, kept within 0..5 by Left and Right. ExecuteCurrentOption and
        /// DrawSectionContent switch on it, so the order of the sections array must match their
        /// cases.
        /// </summary>
        private int currentSection = 0;
        /// <summary>
        /// Row cursor for every section except Stats (4), which uses statsSubOption instead. Both
        /// are reset to 0 on each section change.
        /// </summary>
        private int currentOption = 0;
        private readonly KeyBindings keyBindings;
        /// <summary>
        /// Called on every check rather than cached, so a licence change shows on the next frame or
        /// key press; "0" and "1" are the only values the code tells apart.
        /// </summary>
        private readonly Func<string> getLicenceStatus;
        
        /// <summary>
        /// Raised by ExecuteCurrentOption through null-conditional calls, so an event with no
        /// subscribers is skipped. The teleport event carries "chiliad" or "airport".
        /// </summary>
        public event Action<string> OnTeleportRequested;
        public event Action OnBonusRequested;
        public event Action OnBonusDecrementRequested;
        public event Action OnPrisonRequested;
        public event Action OnConfigChanged;
        public event Action<int> OnObjectifSet;
        public event Action<int> OnWinSet;
        public event Action<int> OnDeathCountSet;
        public event Action OnGPSSet;
        public event Action OnPrisonRelease;
        public event Action OnArenaRequested;
        public event Action OnArenaRelease;
        public event Action OnInvincibilityRequested;
        public event Action OnDanceRequested;
        public event Action OnFuelFill;
        public event Action OnFuelEmpty;

        /// <summary>
        /// Draw lays these labels out left to right as tabs.
        /// </summary>
        private readonly string[] sections = { "TP&GPS", "Actions", "Arène", "Prison", "Stats", "Danses" };
        /// <summary>
        /// Digit buffers for the Stats edits. HandleNumericInput builds them, DrawSectionContent
        /// shows them, and each is zeroed when its edit starts and again after its value is sent.
        /// </summary>
        private int tempObjectif = 0;
        private int tempWin = 0;
        private int tempDeaths = 0;
        /// <summary>
        /// Moving between rows does not clear these flags, so more than one can be true at once;
        /// digits still go only to the buffer whose row is selected.
        /// </summary>
        private bool editingObjectif = false;
        private bool editingWin = false;
        private bool editingDeaths = false;
        private int statsSubOption = 0;
        
        /// <summary>
        /// Waypoint target for the GPS option; only X and Y are passed to the native.
        /// </summary>
        private readonly Vector3 chiliadPosition = new Vector3(501.77f, 5602.96f, 798.92f);

        public GameMenu(KeyBindings bindings, Func<string> licenceStatusProvider)
        {
            this.keyBindings = bindings;
            this.getLicenceStatus = licenceStatusProvider;
        }

        public void SetVisible(bool visible)
        {
            this.isVisible = visible;
        }

        /// <summary>
        /// Left and Right clamp at the ends instead of wrapping, and reset both row cursors.
        /// Top-row and numpad digits map to the same value.
        /// </summary>
        public void HandleInput(Keys key)
        {
            if (!isVisible) return;

            switch (key)
            {
                case Keys.Up: NavigateUp(); break;
                case Keys.Down: NavigateDown(); break;
                case Keys.Left:
                    if (currentSection > 0) currentSection--;
                    currentOption = 0;
                    statsSubOption = 0;
                    break;
                case Keys.Right:
                    if (currentSection < sections.Length - 1) currentSection++;
                    currentOption = 0;
                    statsSubOption = 0;
                    break;
                case Keys.Enter: ExecuteCurrentOption(); break;
                case Keys.Escape: isVisible = false; break;
                case Keys.Back: HandleBackspace(); break;
                case Keys.D0: case Keys.NumPad0: HandleNumericInput(0); break;
                case Keys.D1: case Keys.NumPad1: HandleNumericInput(1); break;
                case Keys.D2: case Keys.NumPad2: HandleNumericInput(2); break;
                case Keys.D3: case Keys.NumPad3: HandleNumericInput(3); break;
                case Keys.D4: case Keys.NumPad4: HandleNumericInput(4); break;
                case Keys.D5: case Keys.NumPad5: HandleNumericInput(5); break;
                case Keys.D6: case Keys.NumPad6: HandleNumericInput(6); break;
                case Keys.D7: case Keys.NumPad7: HandleNumericInput(7); break;
                case Keys.D8: case Keys.NumPad8: HandleNumericInput(8); break;
                case Keys.D9: case Keys.NumPad9: HandleNumericInput(9); break;
            }
        }

        /// <summary>
        /// Stats moves its own three-row cursor; every other section moves currentOption, which
        /// stops at 0.
        /// </summary>
        private void NavigateUp()
        {
            if (currentSection == 4)
            {
                if (statsSubOption > 0) statsSubOption--;
            }
            else
            {
                if (currentOption > 0) currentOption--;
            }
        }

        /// <summary>
        /// In sections other than Stats, the cursor clamps to the row count; in Actions (6 rows),
        /// Down stops at currentOption 5.
        /// </summary>
        private void NavigateDown()
        {
            if (currentSection == 4)
            {
                if (statsSubOption < 2) statsSubOption++;
            }
            else
            {
                int maxOptions = GetMaxOptionsForSection(currentSection);
                if (currentOption < maxOptions - 1) currentOption++;
            }
        }

        /// <summary>
        /// These counts must match the rows drawn and handled for each section. The Stats entry is
        /// not read by NavigateDown, because Stats is handled on its own.
        /// </summary>
        private int GetMaxOptionsForSection(int section)
        {
            switch (section)
            {
                case 0: return 3;
                case 1: return 6;
                case 2: return 2;
                case 3: return 2;
                case 4: return 3;
                case 5: return 2;
                default: return 1;
            }
        }

        /// <summary>
        /// Acts on currentOption, or on statsSubOption in Stats. Most rows only raise an event;
        /// notifications explain the rows that are refused.
        /// </summary>
        private void ExecuteCurrentOption()
        {
            switch (currentSection)
            {
                case 0: // TP&GPS
                    if (currentOption == 0) OnTeleportRequested?.Invoke("chiliad");
                    else if (currentOption == 1) OnTeleportRequested?.Invoke("airport");
                    else if (currentOption == 2) SetGPSToChiliad();
                    break;

                case 1: // Actions
                    if (currentOption == 0) OnBonusRequested?.Invoke();
                    else if (currentOption == 1) OnBonusDecrementRequested?.Invoke();
                    else if (currentOption == 2) OnInvincibilityRequested?.Invoke();
                    else if (currentOption == 3) OnConfigChanged?.Invoke();
                    else if (currentOption == 4) 
                    {
                        // Both fuel rows need the paid licence and FuelEnabled from the key
                        // bindings; otherwise only a notification is shown.
                        if (getLicenceStatus() == "1" && keyBindings.FuelEnabled) OnFuelFill?.Invoke();
                        else Notification.Show("Remplissage carburant disponible uniquement avec licence payante et FUEL_ENABLED=TRUE.", false);
                    }
                    else if (currentOption == 5) 
                    {
                        if (getLicenceStatus() == "1" && keyBindings.FuelEnabled) OnFuelEmpty?.Invoke();
                        else Notification.Show("Vidage carburant disponible uniquement avec licence payante et FUEL_ENABLED=TRUE.", false);
                    }
                    break;

                case 2: // Arène
                    if (currentOption == 0) OnArenaRequested?.Invoke();
                    else if (currentOption == 1) 
                    {
                        // The release rows check the licence here, while the start rows for arena
                        // and prison raise their events without a licence check in this method.
                        if (getLicenceStatus() == "1") OnArenaRelease?.Invoke();
                        else Notification.Show("Libération de l'arène disponible uniquement avec licence payante.", false);
                    }
                    break;

                case 3: // Prison
                    if (currentOption == 0) OnPrisonRequested?.Invoke();
                    else if (currentOption == 1) 
                    {
                        if (getLicenceStatus() == "1") OnPrisonRelease?.Invoke();
                        else Notification.Show("Libération Prison (Licence payante requise)", false);
                    }
                    break;

                case 4: // Stats
                    // Enter toggles editing. For example, Enter on Objectif, then 1 and 2, then
                    // Enter raises OnObjectifSet(12) and sets the buffer back to 0.
                    switch (statsSubOption)
                    {
                        case 0:
                            if (editingObjectif)
                            {
                                OnObjectifSet?.Invoke(tempObjectif);
                                editingObjectif = false;
                                tempObjectif = 0;
                            }
                            else
                            {
                                editingObjectif = true;
                                tempObjectif = 0;
                            }
                            break;
                        case 1:
                            if (editingWin)
                            {
                                OnWinSet?.Invoke(tempWin);
                                editingWin = false;
                                tempWin = 0;
                            }
                            else
                            {
                                editingWin = true;
                                tempWin = 0;
                            }
                            break;
                        case 2:
                            // The licence is checked before the edit state is touched, so without
                            // it the deaths row never enters editing.
                            if (getLicenceStatus() != "1")
                            {
                                Notification.Show("Modification des morts disponible uniquement avec licence payante.", false);
                            }
                            else if (editingDeaths)
                            {
                                OnDeathCountSet?.Invoke(tempDeaths);
                                editingDeaths = false;
                                tempDeaths = 0;
                            }
                            else
                            {
                                editingDeaths = true;
                                tempDeaths = 0;
                            }
                            break;
                    }
                    break;

                case 5: // Danses
                    if (currentOption == 0) OnDanceRequested?.Invoke();
                    break;
            }
        }

        /// <summary>
        /// Appends the digit in decimal, so a buffer of 4 plus digit 7 becomes 47. Input is ignored
        /// when no edit flag matches the selected row.
        /// </summary>
        private void HandleNumericInput(int digit)
        {
            if (editingObjectif && statsSubOption == 0)
                tempObjectif = (tempObjectif * 10) + digit;
            else if (editingWin && statsSubOption == 1)
                tempWin = (tempWin * 10) + digit;
            else if (editingDeaths && statsSubOption == 2 && getLicenceStatus() == "1")
                tempDeaths = (tempDeaths * 10) + digit;
        }

        /// <summary>
        /// Drops the last digit by integer division: 47 becomes 4, then 0, and stays at 0.
        /// </summary>
        private void HandleBackspace()
        {
            if (editingObjectif && statsSubOption == 0)
                tempObjectif = tempObjectif / 10;
            else if (editingWin && statsSubOption == 1)
                tempWin = tempWin / 10;
            else if (editingDeaths && statsSubOption == 2 && getLicenceStatus() == "1")
                tempDeaths = tempDeaths / 10;
        }

        /// <summary>
        /// With the paid licence, sets the map waypoint, raises OnGPSSet and shows a confirmation;
        /// otherwise only shows a notification.
        /// </summary>
        private void SetGPSToChiliad()
        {
            if (getLicenceStatus() == "1")
            {
                Function.Call(Hash.SET_NEW_WAYPOINT, chiliadPosition.X, chiliadPosition.Y);
                OnGPSSet?.Invoke();
                Notification.Show("GPS défini sur le Mont Chiliad !", false);
            }
            else
            {
                Notification.Show("GPS disponible uniquement avec licence payante.", false);
            }
        }

        /// <summary>
        /// Positions are screen fractions from 0 to 1. Native draw calls last one frame, so this
        /// must run every tick while the menu is shown.
        /// </summary>
        public void Draw()
        {
            if (!isVisible) return;

            // Black backdrop centred on screen, half the screen wide and 0.65 tall, at alpha 150.
            Function.Call(Hash.DRAW_RECT, 0.5f, 0.5f, 0.5f, 0.65f, 0, 0, 0, 150);
            DrawText("Menu GarsaLor", 0.5f, 0.25f, 1.0f, 255, 255, 255, 255, true);

            // A licence value other than "0" or "1" leaves this empty, so no licence line is
            // drawn.
            string licenceInfo = getLicenceStatus() == "0" ? "Licence: Gratuite (Temps fixés: 20s Chiliad, 300s Bonus)" :
                                  getLicenceStatus() == "1" ? "Licence: Payante/Partenaire Agence (Temps personnalisables)" : "";
            if (!string.IsNullOrEmpty(licenceInfo))
            {
                DrawText(licenceInfo, 0.5f, 0.3f, 0.35f, 255, 255, 0, 255, true);
            }

            float sectionStartX = 0.28f;
            float sectionSpacing = 0.075f;
            for (int i = 0; i < sections.Length; i++)
            {
                // The selected tab is full white and the others are dimmed to 150. Tabs start at
                // 0.28 and are 0.075 apart, so the sixth sits at 0.655.
                int alpha = (i == currentSection) ? 255 : 150;
                float x = sectionStartX + (i * sectionSpacing);
                DrawText(sections[i], x, 0.37f, 0.4f, alpha, alpha, alpha, 255, true);
            }

            DrawSectionContent();
            DrawText("Navigation: Flèches | Sélection: Entrée | Fermer: Échap", 0.5f, 0.75f, 0.4f, 200, 200, 200, 255, true);
        }

        private void DrawSectionContent()
        {
            // Rows are 0.05 apart from 0.47, so the sixth Actions row lands at 0.72, just above
            // the footer at 0.75.
            float startY = 0.47f;
            float spacing = 0.05f;

            switch (currentSection)
            {
                case 0: // TP&GPS
                    DrawMenuOption("TP Mont Chiliad", startY, 0, currentOption == 0);
                    DrawMenuOption("TP Aéroport", startY + spacing, 1, currentOption == 1);
                    string gpsLabel = getLicenceStatus() == "1" ? "GPS Mont Chiliad" : "GPS (Licence payante requise)";
                    DrawMenuOption(gpsLabel, startY + spacing * 2, 2, currentOption == 2);
                    break;

                case 1: // Actions
                    DrawMenuOption("Incrémenter Bonus", startY, 0, currentOption == 0);
                    DrawMenuOption("Décrémenter Bonus", startY + spacing, 1, currentOption == 1);
                    string invLabel = getLicenceStatus() == "1" ? "Ajouter Invincibilité" : "Invincibilité (Licence payante requise)";
                    DrawMenuOption(invLabel, startY + spacing * 2, 2, currentOption == 2);
                    DrawMenuOption("Recharger Config", startY + spacing * 3, 3, currentOption == 3);
                    string fuelFillLabel = (getLicenceStatus() == "1" && keyBindings.FuelEnabled) ? 
                        "Remplir Carburant" : "Remplir Carburant (Licence payante + FUEL_ENABLED=TRUE)";
                    DrawMenuOption(fuelFillLabel, startY + spacing * 4, 4, currentOption == 4);
                    string fuelEmptyLabel = (getLicenceStatus() == "1" && keyBindings.FuelEnabled) ? 
                        "Vider Carburant" : "Vider Carburant (Licence payante + FUEL_ENABLED=TRUE)";
                    DrawMenuOption(fuelEmptyLabel, startY + spacing * 5, 5, currentOption == 5);
                    break;

                case 2: // Arène
                    string startArenaLabel = getLicenceStatus() == "1" ? "Démarrer/Ajouter Arène" : "Arène (Licence payante requise)";
                    DrawMenuOption(startArenaLabel, startY, 0, currentOption == 0);
                    string quitArenaLabel = getLicenceStatus() == "1" ? "Quitter Arène" : "Quitter Arène (Licence payante requise)";
                    DrawMenuOption(quitArenaLabel, startY + spacing, 1, currentOption == 1);
                    break;

                case 3: // Prison
                    string prisonTpLabel = getLicenceStatus() == "1" ? "Aller en Prison" : "Prison (Licence payante requise)";
                    DrawMenuOption(prisonTpLabel, startY, 0, currentOption == 0);
                    string prisonRelLabel = getLicenceStatus() == "1" ? "Libérer de Prison" : "Libération Prison (Licence payante requise)";
                    DrawMenuOption(prisonRelLabel, startY + spacing, 1, currentOption == 1);
                    break;

                case 4: // Stats
                    // A trailing "|" acts as a cursor on the row being edited.
                    string objLabel = editingObjectif ? $"Objectif: {tempObjectif}|" : $"Objectif: {tempObjectif}";
                    DrawMenuOption(objLabel, startY, 0, statsSubOption == 0);
                    string winLabel = editingWin ? $"Win: {tempWin}|" : $"Win: {tempWin}";
                    DrawMenuOption(winLabel, startY + spacing, 1, statsSubOption == 1);
                    string deathsLabel = getLicenceStatus() == "1" ? 
                        (editingDeaths ? $"Morts: {tempDeaths}|" : $"Morts: {tempDeaths}") : "Morts: (Licence payante requise)";
                    DrawMenuOption(deathsLabel, startY + spacing * 2, 2, statsSubOption == 2);

                    // When several flags are set, the objective and win hint takes priority over
                    // the deaths hint.
                    if (editingObjectif || editingWin)
                    {
                        DrawText("Tapez la valeur puis Entrée pour valider", 0.5f, startY + spacing * 4, 0.4f, 255, 255, 0, 255, true);
                        DrawText("Attention, le bonus sera désactivé !", 0.5f, startY + spacing * 5, 0.4f, 255, 100, 100, 255, true);
                    }
                    else if (editingDeaths && getLicenceStatus() == "1")
                    {
                        DrawText("Tapez le nombre puis Entrée pour valider", 0.5f, startY + spacing * 4, 0.4f, 255, 255, 0, 255, true);
                    }
                    else if (statsSubOption == 2 && getLicenceStatus() != "1")
                    {
                        DrawText("Licence payante requise pour modifier les morts", 0.5f, startY + spacing * 4, 0.4f, 255, 100, 100, 255, true);
                    }
                    else
                    {
                        DrawText("Appuyez sur Entrée pour modifier", 0.5f, startY + spacing * 4, 0.4f, 150, 150, 150, 255, true);
                    }
                    break;

                case 5: // Danses
                    DrawMenuOption("Lancer Danse (10s)", startY, 0, currentOption == 0);
                    DrawText($"Touche raccourci: {keyBindings.DanceKey}", 0.5f, startY + spacing * 2, 0.4f, 150, 150, 150, 255, true);
                    DrawText("Appuyez plusieurs fois pour danser plus longtemps", 0.5f, startY + spacing * 3, 0.4f, 100, 200, 100, 255, true);
                    DrawText("8 danses aléatoires de 10 secondes chacune (adaptées au genre)", 0.5f, startY + spacing * 4, 0.4f, 100, 200, 100, 255, true);
                    break;
            }
        }

        /// <summary>
        /// A selected row gets a "&gt; " prefix and full brightness; others get 200.
        /// </summary>
        private void DrawMenuOption(string text, float y, int index, bool selected)
        {
            int alpha = selected ? 255 : 200;
            string prefix = selected ? "> " : " ";
            DrawText(prefix + text, 0.5f, y, 0.5f, alpha, alpha, alpha, 255, true);
        }

        /// <summary>
        /// The SET_TEXT calls style only the next text draw, so they are repeated on every call
        /// before the text is wrapped as one "STRING" component and drawn at (x, y).
        /// </summary>
        private void DrawText(string text, float x, float y, float scale, int r, int g, int b, int a, bool center)
        {
            Function.Call(Hash.SET_TEXT_FONT, 4);
            Function.Call(Hash.SET_TEXT_SCALE, scale, scale);
            Function.Call(Hash.SET_TEXT_COLOUR, r, g, b, a);
            Function.Call(Hash.SET_TEXT_CENTRE, center);
            Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
            Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, x, y);
        }
    }
}
