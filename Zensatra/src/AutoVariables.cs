/*
 * Loads version numbers and a commit id from a "version" text asset in Resources, on the first
 * read of any property. Loading counts as done only when both a version line and a commit id line
 * were found. Until then, every property read tries to load again and logs an error. A partial
 * load leaves the values it did find in place.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// AutoVariables manages your automatically updated variables.
/// </summary>
public static class AutoVariables {
    private static string _VersionString;
    /// <summary>
    /// These stay at 0, and the strings stay null, until a version line has been parsed.
    /// </summary>
    private static int _Major = 0;
    private static int _Minor = 0;
    private static int _Build = 0;
    private static string _CommitId;
    private static bool initialized = false;

    static AutoVariables ()
    {
    }

    public static string Version
    {
        get
        {
            // Each getter retries the load while it is still incomplete, so a missing or partial
            // file is reparsed on every read.
            if (!initialized)
                Initialize();
            return _VersionString; 
        }
    }
    public static int Major 
    { 
        get
        {
            if (!initialized)
                Initialize();
            return _Major;
        } 
    }
    public static int Minor 
    { 
        get
        {
            if (!initialized)
                Initialize();
            return _Minor;
        } 
    }
    public static int Build 
    { 
        get
        {
            if (!initialized)
                Initialize();
            return _Build;
        } 
    }
    public static string CommitId 
    { 
        get
        {
            if (!initialized)
                Initialize();
            return _CommitId;
        }  
    }

    /// <summary>
    /// Initialize the variable values.
    /// May pull new data so call only when those vars are needed for perf.
    /// </summary>
    public static bool Initialize()
    {
        if (!initialized) 
        {
            // try version.txt format
            if ( LoadVersionTxt() )
                return initialized;
            // all load attempts failed
            Debug.LogError("Something went wrong while parsing version.txt");
        }
        return initialized;
    }

    // parse format:
    // version=2019.3.9.0
    // commit_id=981c42a86f2031c2063d52460f537f2c2b95237e
    private static bool LoadVersionTxt()
    {
        var textFile = Resources.Load("version") as TextAsset;
        if (textFile != null)
        {
            // Splitting on '\n' alone leaves a trailing '\r' on Windows line endings; both
            // patterns are unanchored at the end and their digit or hex classes stop before it.
            var lines = textFile.text.Split('\n');
            // Only three dotted numbers are captured and a fourth is ignored; "version=2019.3.9.0"
            // gives Major 2019, Minor 3, Build 9 and the string "2019.3.9".
            var vrg = new Regex(@"version\=(\d+)\.(\d+)\.(\d+)\.*", RegexOptions.IgnoreCase|RegexOptions.Compiled);
            var drg = new Regex(@"commit_id\=([a-z\d]+)", RegexOptions.IgnoreCase|RegexOptions.Compiled);
            var devMatched = false;
            var versMatched = false;
            for (var i=0; i<lines.Length; i++)
            {
                // Every line is tested against both patterns, and later matches overwrite earlier
                // ones, so the last matching line in the file wins.
                var versioncollection = vrg.Matches(lines[i]);
                var devcollection = drg.Matches(lines[i]);
                for (var j=0; j<versioncollection.Count; j++) {
                    var groups = versioncollection[j].Groups;
                    // we should get 4 entries, 0 is the entire line, 1, 2 and 3 are the numbers
                    if (groups.Count == 4)
                    {
                        _Major = int.Parse(groups[1].Value);
                        _Minor = int.Parse(groups[2].Value);
                        _Build = int.Parse(groups[3].Value);
                        _VersionString = _Major + "." + _Minor + "." + _Build;
                        versMatched = true;
                        Debug.Log("AutoVariables::LoadVersionTxt: Version number " + _VersionString + " found from version.txt");
                    }
                }
                for (var j = 0; j < devcollection.Count; j++)
                {
                    var groups = devcollection[j].Groups;
                    if (groups.Count == 2)
                    {
                        _CommitId = groups[1].Value;
                        devMatched = true;
                        Debug.Log("AutoVariables::LoadVersionTxt: Commit id " + _CommitId + " found from version.txt");

                    }
                }
            }
            // Both parts are required; with only one found, this returns false and Initialize logs
            // an error.
            initialized = (devMatched && versMatched);
            return initialized;
        }
        Debug.LogWarning("AutoVariables::LoadVersionTxt: Couldn't find version.txt");
        return false;
    }
}
