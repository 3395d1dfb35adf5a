/*
 * Plain serializable data holders for the random mission generator: area, planet, faction and
 * chassis rows, a difficulty row, and the generator's text and file-name templates. These types
 * carry no logic and consist only of public fields, and every string field stays null until
 * assigned.
 */
using System;
using System.Linq;
using UnityEngine;

namespace MW2.Shell
{
    /// <summary>One row from the Attacker/Defender area database.</summary>
    [Serializable]
    public sealed class RmgArea
    {
        public string Name;
        public float Width, Flag, Depth;
    }

    /// <summary>One row from the invasion planet database.</summary>
    [Serializable]
    public sealed class RmgPlanet
    {
        public string Name;
        public int Owner;
        public int Prefix;
    }

    /// <summary>One row from the faction database.</summary>
    [Serializable]
    public sealed class RmgFaction
    {
        public string Name;
        public string Short;
        public string Code;
    }

    /// <summary>One row of the mechlab chassis list.</summary>
    [Serializable]
    public sealed class RmgChassis
    {
        public string ShortCode, Code, Model, Name;
        public int Tons, Field14, IntroYear, Field1C;
    }

    /// <summary>
    /// Holds exactly seven integers. The array is created with each instance, so Values is non-null
    /// unless reassigned, and its entries start at 0.
    /// </summary>
    [Serializable]
    public sealed class RmgDifficulty
    {
        public int[] Values = new int[7];
    }

    /// <summary>Text and file-name templates of the random mission generator.</summary>
    [Serializable]
    public sealed class RmgText
    {
        /// <summary>
        /// Every member is a string field with no logic. Several come in pairs sharing a stem,
        /// where one name ends in File, such as Briefing and BriefingFile or Contract and
        /// ContractFile.
        /// </summary>
        public string LogHeader;
        public string InstantActionLabel;
        public string LogPay;
        public string LogBadDate;
        public string LogPlanetTooLong;
        public string LogBadType;
        public string LogBadDifficulty;
        public string LogBadPlanet;
        public string LogTypeDifficulty;
        public string WorldFile;
        public string LogCreating;
        public string LogFactions;
        public string LogPlanetFile;
        public string EnemyStarInclude;
        public string AreaSource;
        public string AreaFile;
        public string LogCopy;
        public string AreaName;
        public string StepName;
        public string NavName;
        public string NavAlpha, NavBeta, NavGamma;
        public string NavFile;
        public string NavLabel;
        public string LogCreatingNav;
        public string SceneSource;
        public string SceneFile;
        public string LogCopyScene;
        public string Briefing;
        public string BriefingFile;
        public string DebriefingFailed;
        public string DebriefingFailedFile;
        public string DebriefingSucceeded;
        public string DebriefingSucceededFile;
        public string StrengthLight, StrengthMedium, StrengthHeavy;
        public string Contract;
        public string ContractFile;
        public string UnitName;
        public string StockMek;
        public string LogGps;
        public string EnemyStarFile;
        public string PlanetFile;
        public string ErrorCreate;
        public string ErrorParameter;
        public string ErrorOpen;
        public string ErrorMemory;
    }
}
