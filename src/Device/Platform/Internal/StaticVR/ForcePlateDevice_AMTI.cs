/*
 * Adds no members, so every base-class default, including the warning-logging getters, applies
 * unchanged.
 */
using System.Diagnostics;
using System.IO.Ports;
using UnityEngine;
using Solvira;
using Solvira.PatientManager.Settings;
using Solvira.Utility;
using Debug = UnityEngine.Debug;

namespace Solvira.Device.Platform.Internal.StaticVR
{
    public class ForcePlateDevice_AMTI : ForcePlateDevice_Base
    {



    }
}
