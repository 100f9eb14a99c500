using UnityEngine;
using System.Collections.Generic;
using FallingSkies.Constants;

public class AppData
{
	public static object[] initOptions =
	{
            // GooglePlayGames
            new Dictionary<string, string>()
            {
                { "ACH_ATTACK1", "ACHIEVEMENT_ID_ATTACK1" },
                { "ACH_ATTACK2", "ACHIEVEMENT_ID_ATTACK2" },
                { "ACH_ATTACK3", "ACHIEVEMENT_ID_ATTACK3" },
                { "ACH_ATTACK4", "ACHIEVEMENT_ID_ATTACK4" },
                { "ACH_ATTACK5", "ACHIEVEMENT_ID_ATTACK5" },
                { "ACH_ATTACK6", "ACHIEVEMENT_ID_ATTACK6" },

                { "ACH_DEFEND1", "ACHIEVEMENT_ID_DEFEND1" },
                { "ACH_DEFEND2", "ACHIEVEMENT_ID_DEFEND2" },
                { "ACH_DEFEND3", "ACHIEVEMENT_ID_DEFEND3" },
                { "ACH_DEFEND4", "ACHIEVEMENT_ID_DEFEND4" },
                { "ACH_DEFEND5", "ACHIEVEMENT_ID_DEFEND5" },
                { "ACH_DEFEND6", "ACHIEVEMENT_ID_DEFEND6" },

                { "ACH_RESOURCE1", "ACHIEVEMENT_ID_RESOURCE1" },
                { "ACH_RESOURCE2", "ACHIEVEMENT_ID_RESOURCE2" },
                { "ACH_RESOURCE3", "ACHIEVEMENT_ID_RESOURCE3" },
                { "ACH_RESOURCE4", "ACHIEVEMENT_ID_RESOURCE4" },
                { "ACH_RESOURCE5", "ACHIEVEMENT_ID_RESOURCE5" },
                { "ACH_RESOURCE6", "ACHIEVEMENT_ID_RESOURCE6" },

                { "ACH_UPGRADE1", "ACHIEVEMENT_ID_UPGRADE1" },
                { "ACH_UPGRADE2", "ACHIEVEMENT_ID_UPGRADE2" },
                { "ACH_UPGRADE3", "ACHIEVEMENT_ID_UPGRADE3" },
                { "ACH_UPGRADE4", "ACHIEVEMENT_ID_UPGRADE4" },
                { "ACH_UPGRADE5", "ACHIEVEMENT_ID_UPGRADE5" },
                { "ACH_UPGRADE6", "ACHIEVEMENT_ID_UPGRADE6" },

                { "ACH_UNITS1", "ACHIEVEMENT_ID_UNITS1" },
                { "ACH_UNITS2", "ACHIEVEMENT_ID_UNITS2" },
                { "ACH_UNITS3", "ACHIEVEMENT_ID_UNITS3" },
                { "ACH_UNITS4", "ACHIEVEMENT_ID_UNITS4" },
                { "ACH_UNITS5", "ACHIEVEMENT_ID_UNITS5" },
                { "ACH_UNITS6", "ACHIEVEMENT_ID_UNITS6" },

                { "ACH_ORE1", "ACHIEVEMENT_ID_ORE1" },
                { "ACH_ORE2", "ACHIEVEMENT_ID_ORE2" },
                { "ACH_ORE3", "ACHIEVEMENT_ID_ORE3" },
                { "ACH_ORE4", "ACHIEVEMENT_ID_ORE4" },
                { "ACH_ORE5", "ACHIEVEMENT_ID_ORE5" },
                { "ACH_ORE6", "ACHIEVEMENT_ID_ORE6" },

                { "ACH_MISC1", "ACHIEVEMENT_ID_MISC1" },
                { "ACH_MISC2", "ACHIEVEMENT_ID_MISC2" },
                { "ACH_MISC3", "ACHIEVEMENT_ID_MISC3" },
                { "ACH_MISC4", "ACHIEVEMENT_ID_MISC4" },
                { "ACH_MISC5", "ACHIEVEMENT_ID_MISC5" },
                { "ACH_MISC6", "ACHIEVEMENT_ID_MISC6" },
            },

            // Public RSA licence key
        "GOOGLE_PLAY_LICENSE_PUBLIC_KEY",

             // Google Project ID (Android & PLAY)
#if UNITY_ANDROID && PLAY
       "GOOGLE_PROJECT_ID"
#else
        ""
#endif
        }; // end of GooglePlayGames
}
