/*
 * Declares DockSide, a right-or-left choice whose default value is Right, member 0.
 */
using TSTerrainGenerator.Core;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Unity.Mathematics;
using TMPro;

namespace TSTerrainGenerator.TaleSpire
{
    public enum DockSide
    {
        Right,
        Left
    }
}
