using System;
using UnityEngine;

// Perform exception reporting
using UnityEngine.CrashLog;

public class ThrowMeAnException : MonoBehaviour
{
    /// <summary>
    /// Crash Reporting is started in Awake so that later exceptions are reported.
    /// </summary>
    void Awake()
    {
        // Initialize the service
        CrashReporting.Init("Unity Project ID", "", "");
    }

    /// <summary>
    /// Throws uncaught on purpose, so that Crash Reporting captures it.
    /// </summary>
    public void CrashForMe()
    {
        // Uncaught exception
        throw new Exception("Button press exception");
    }
}
