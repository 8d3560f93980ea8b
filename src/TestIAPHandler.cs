/*
 * Adds nothing, so every call gets the base unavailable-platform behaviour.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

public class TestIAPHandler : IAPHandler
{

}
