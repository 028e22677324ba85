// Stand-in for ScriptHookVDotNet v3's GTA.Native (GTA V cannot run here). The natives that the script's
// jobs rest on act on a small stand-in world; the others do nothing and return the default.
using System;
using System.Collections.Generic;

namespace GTA.Native
{
    /// <summary>
    /// Members here take sequential values from zero, whereas the real enum gives each member its
    /// native's hash.
    /// </summary>
    public enum Hash : ulong
    {
        ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME,
        BEGIN_TEXT_COMMAND_DISPLAY_TEXT,
        CALCULATE_TRAVEL_DISTANCE_BETWEEN_POINTS,
        CLEAR_PED_TASKS_IMMEDIATELY,
        DRAW_MARKER,
        DRAW_RECT,
        END_TEXT_COMMAND_DISPLAY_TEXT,
        GET_CONTROL_NORMAL,
        GET_HASH_KEY,
        GIVE_WEAPON_TO_PED,
        HAS_ANIM_DICT_LOADED,
        HAS_MODEL_LOADED,
        HAS_NAMED_PTFX_ASSET_LOADED,
        IS_ENTITY_PLAYING_ANIM,
        IS_WAYPOINT_ACTIVE,
        PLAY_SOUND_FROM_COORD,
        REMOVE_ANIM_DICT,
        REQUEST_ANIM_DICT,
        REQUEST_MODEL,
        REQUEST_NAMED_PTFX_ASSET,
        SET_MODEL_AS_NO_LONGER_NEEDED,
        SET_NEW_WAYPOINT,
        SET_PED_COMBAT_ABILITY,
        SET_PED_COMBAT_RANGE,
        SET_TEXT_CENTRE,
        SET_TEXT_COLOUR,
        SET_TEXT_FONT,
        SET_TEXT_OUTLINE,
        SET_TEXT_SCALE,
        SET_VEHICLE_ENGINE_ON,
        START_PARTICLE_FX_NON_LOOPED_AT_COORD,
        TASK_PLAY_ANIM,
        TASK_STAND_STILL,
        USE_PARTICLE_FX_ASSET
    }

    public static class Function
    {
        private static readonly HashSet<string> loadedResources = new HashSet<string>();
        private static bool isWaypointActive;
        private static string text = "";

        public static void Call(Hash hash, params object[] arguments)
        {
            Invoke(hash, arguments);
        }

        public static T Call<T>(Hash hash, params object[] arguments)
        {
            object result = Invoke(hash, arguments);
            return result == null ? default(T) : (T)Convert.ChangeType(result, typeof(T));
        }

        internal static void Reset()
        {
            loadedResources.Clear();
            isWaypointActive = false;
        }

        private static object Invoke(Hash hash, object[] arguments)
        {
            switch (hash)
            {
                // The waypoint's coordinates are ignored, and only the flag that
                // IS_WAYPOINT_ACTIVE returns is kept.
                case Hash.SET_NEW_WAYPOINT:
                    isWaypointActive = true;
                    return null;
                case Hash.IS_WAYPOINT_ACTIVE:
                    return isWaypointActive;

                // Les ressources demandées (modèles, animations, effets) sont chargées aussitôt.
                case Hash.REQUEST_MODEL:
                case Hash.REQUEST_ANIM_DICT:
                case Hash.REQUEST_NAMED_PTFX_ASSET:
                    loadedResources.Add(arguments[0].ToString());
                    return null;
                case Hash.HAS_MODEL_LOADED:
                case Hash.HAS_ANIM_DICT_LOADED:
                case Hash.HAS_NAMED_PTFX_ASSET_LOADED:
                    return loadedResources.Contains(arguments[0].ToString());
                case Hash.SET_MODEL_AS_NO_LONGER_NEEDED:
                case Hash.REMOVE_ANIM_DICT:
                    loadedResources.Remove(arguments[0].ToString());
                    return null;

                case Hash.TASK_PLAY_ANIM:
                    if (loadedResources.Contains(arguments[1].ToString()))
                        ((Ped)arguments[0]).Animation = arguments[1] + "/" + arguments[2];
                    return null;
                case Hash.CLEAR_PED_TASKS_IMMEDIATELY:
                    ((Ped)arguments[0]).Animation = null;
                    return null;
                case Hash.IS_ENTITY_PLAYING_ANIM:
                    return ((Ped)arguments[0]).Animation == arguments[1] + "/" + arguments[2];

                case Hash.GET_HASH_KEY:
                    return HashKey((string)arguments[0]);

                // The text label argument is ignored, and only player-name substrings are
                // gathered. Font, scale, colour, outline and centring calls fall to the default
                // and have no effect, unlike in the game.
                case Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT:
                    text = "";
                    return null;
                case Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME:
                    text += arguments[0];
                    return null;
                case Hash.END_TEXT_COMMAND_DISPLAY_TEXT:
                    ScriptHookVDotNet3.Host.Draw(text, Convert.ToSingle(arguments[0]), Convert.ToSingle(arguments[1]));
                    return null;

                // The effect and the sound are only printed, never shown or played.
                case Hash.START_PARTICLE_FX_NON_LOOPED_AT_COORD:
                    Console.WriteLine("[effet] " + arguments[0]);
                    return null;
                case Hash.PLAY_SOUND_FROM_COORD:
                    Console.WriteLine("[son] " + arguments[1]);
                    return null;

                default:
                    return null;
            }
        }

        // Hachage « one-at-a-time » du nom en minuscules, stable d'un lancement à l'autre.
        private static int HashKey(string name)
        {
            uint hash = 0;
            foreach (char c in name.ToLowerInvariant())
            {
                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return unchecked((int)hash);
        }
    }
}
