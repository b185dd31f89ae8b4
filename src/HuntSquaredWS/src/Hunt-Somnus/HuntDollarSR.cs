/*
 * Waits three seconds after start, then gives this object and every object holding a collider
 * beneath it, inactive ones included, the same fixed briquette name.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using OtherLoader;
using ProBuilder2.Common;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

public class HuntDollarSR : MonoBehaviour
{
    IEnumerator Start()
    {
        yield return new WaitForSeconds(3);
        string briquetteName = "CharcoalBriquette(Clone)";
        this.gameObject.name = briquetteName;
        // Passing true also collects colliders on inactive children.
        Collider[] colliders = this.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            colliders[i].gameObject.name = briquetteName;
        }
    }
}
