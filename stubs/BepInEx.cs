// Stand-in for the BepInEx mod loader's API: the plug-in attribute and base class, nothing more.
using System;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
    }
}
