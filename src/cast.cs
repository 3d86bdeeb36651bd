using HarmonyLib;
using UnityEngine;

namespace Tidekeeper
{
}
