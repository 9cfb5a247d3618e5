using System;
using Jotunn.Managers;
using UnityEngine;

namespace YggdrasilExchange
{
    /// <summary>
    /// Атмосфера банка: ОГРОМНАЯ светящаяся вывеска и тёплый свет — банк должен
    /// быть ОЧЕВИДНО узнаваем в мире Valheim.
    /// </summary>
    internal class BankAmbience : MonoBehaviour
    {
        private Material _mat;

        private void Start()
        {
            try
            {
                var gm   = GUIManager.Instance;
                // Russian uses AveriaSerifBold, other languages NorseBold; without GUIManager or
                // the font, Start returns before creating either the sign or the light.
                var font = gm != null ? (Texts.IsRu ? gm.AveriaSerifBold : gm.NorseBold) : null;
                if (font == null) return;

                // --- вывеска: перед фасадом, над дверью ---
                var sign = new GameObject("yggx_sign");
                // worldPositionStays false keeps the offsets below relative to the building.
                sign.transform.SetParent(transform, false);
                // лицо таблички (сторона -Z) смотрит наружу — к игроку на площади
                sign.transform.localPosition = new Vector3(0f, 3.7f, -3.75f);
                sign.transform.localRotation = Quaternion.identity;

                var tm   = sign.AddComponent<TextMesh>();
                tm.text  = Texts.T("БАНК ХАЛЬДОРА", "HALDOR'S BANK");
                tm.font  = font;
                tm.fontSize = 64;
                tm.characterSize = 0.045f;
                tm.anchor    = TextAnchor.MiddleCenter;
                tm.alignment = TextAlignment.Center;
                tm.color = new Color(1.0f, 0.78f, 0.25f);

                // копия материала шрифта с обычной проверкой глубины
                var mat = _mat = new Material(font.material);
                // The copy leaves the shared font material unchanged; LessEqual lets nearer
                // geometry hide the sign.
                mat.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
                sign.GetComponent<MeshRenderer>().sharedMaterial = mat;

                // поворот: текст читается с улицы, спиной к фасаду
                sign.transform.localRotation = Quaternion.identity;

                // --- свет в дверях (видно ночью): тёплый, над проёмом ---
                var lightGo = new GameObject("yggx_light");
                lightGo.transform.SetParent(transform, false);
                lightGo.transform.localPosition = new Vector3(0f, 3.2f, 0.5f);
                var l = lightGo.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = new Color(1.0f, 0.75f, 0.45f);
                l.range = 9f;
                l.intensity = 1.2f;
                l.shadows = LightShadows.None;
            }
            catch (Exception e)
            {
                // Errors are only logged, so any object created before the failure stays in place.
                Plugin.Log.LogWarning($"Bank sign failed: {e.Message}");
            }
        }

        // The sign's material copy is this instance's own, so it goes with it.
        private void OnDestroy() { if (_mat != null) Destroy(_mat); }
    }
}
