// Stand-in for UnboundLib, the game's modding library, and InControl's InputDevice: menus built by
// MenuHandler keep their callbacks, network events go to local handlers and are recorded as sent
// to the other clients, and CustomCard.BuildCard builds a card object from a card class.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace InControl
{
    public class InputDevice
    {
    }
}

namespace UnboundLib
{
    public static class Unbound
    {
        public static readonly List<(string Name, Action<GameObject> Build)> Menus = new();
        public static readonly List<string> Popups = new();

        /// <summary>
        /// Keeps only the name and the GUI builder and ignores buttonAction, menu and
        /// showInPauseMenu, whereas UnboundLib adds a button for the menu to its mod options.
        /// </summary>
        public static void RegisterMenu(string name, UnityAction buttonAction, Action<GameObject> guiAction, GameObject menu = null, bool showInPauseMenu = false) =>
            Menus.Add((name, guiAction));

        /// <summary>
        /// Records and prints the message instead of showing an in-game popup as UnboundLib does.
        /// </summary>
        public static void BuildInfoPopup(string message)
        {
            Popups.Add(message);
            Console.WriteLine("[Popup] " + message);
        }
    }

    public static class NetworkingManager
    {
        public static readonly Dictionary<string, Action<object[]>> Handlers = new();
        /// <summary>Events sent to the other clients, in order.</summary>
        public static readonly List<(string Name, object[] Data)> Sent = new();

        public static void RegisterEvent(string eventName, Action<object[]> handler) => Handlers[eventName] = handler;

        /// <summary>Sends to everyone: the other clients and this one.</summary>
        public static void RaiseEvent(string eventName, params object[] data)
        {
            Sent.Add((eventName, data));
            Receive(eventName, data);
        }

        public static void RaiseEventOthers(string eventName, params object[] data) => Sent.Add((eventName, data));

        /// <summary>An event arriving from the network.</summary>
        public static void Receive(string eventName, object[] data)
        {
            if (Handlers.TryGetValue(eventName, out var handler)) handler(data);
        }
    }
}

namespace UnboundLib.Utils.UI
{
    public static class MenuHandler
    {
        private static GameObject Child(string text, GameObject parent)
        {
            var child = new GameObject(text);
            child.transform.SetParent(parent.transform);
            return child;
        }

        /// <summary>
        /// fontSize is ignored in this stub, while UnboundLib's MenuHandler applies it to the text.
        /// </summary>
        public static GameObject CreateText(string text, GameObject parent, out TextMeshProUGUI uiText, int fontSize = 60, bool forceUpper = true)
        {
            var child = Child(text, parent);
            uiText = child.AddComponent<TextMeshProUGUI>();
            uiText.text = forceUpper ? text.ToUpperInvariant() : text;
            return child;
        }

        public static GameObject CreateToggle(bool value, string text, GameObject parent, UnityAction<bool> onValueChangedAction, int fontSize = 60, bool forceUpper = true)
        {
            var child = Child(text, parent);
            var toggle = child.AddComponent<Toggle>();
            toggle.Init(value);
            toggle.onValueChanged = onValueChangedAction;
            return child;
        }

        public static GameObject CreateSlider(string text, GameObject parent, int fontSize, float minValue, float maxValue, float defaultValue, UnityAction<float> onValueChangedAction, out Slider slider, bool wholeNumbers = false)
        {
            var child = Child(text, parent);
            slider = child.AddComponent<Slider>();
            slider.minValue = minValue;
            slider.maxValue = maxValue;
            slider.Init(defaultValue);
            slider.onValueChanged = onValueChangedAction;
            return child;
        }
    }
}

namespace UnboundLib.Cards
{
    public abstract class CustomCard : MonoBehaviour
    {
        /// <summary>Every card built so far, as the game's card list would hold them.</summary>
        public static readonly List<CardInfo> Built = new();

        protected abstract string GetTitle();
        protected abstract string GetDescription();
        protected abstract CardInfoStat[] GetStats();
        protected abstract CardInfo.Rarity GetRarity();
        protected abstract GameObject GetCardArt();
        protected abstract CardThemeColor.CardThemeColorType GetTheme();
        public virtual string GetModName() => "Modded";
        public virtual bool GetEnabled() => true;
        public virtual void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block) { }
        public abstract void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats);

        /// <summary>
        /// Only the title and description reach the CardInfo here; UnboundLib also applies the
        /// rarity, stats, art and theme colour that the other Get methods return.
        /// </summary>
        public static void BuildCard<T>(Action<CardInfo> callback) where T : CustomCard, new()
        {
            var card = new GameObject(typeof(T).Name);
            var info = card.AddComponent<CardInfo>();
            var gun = card.AddComponent<Gun>();
            var cardStats = card.AddComponent<ApplyCardStats>();
            var statModifiers = card.AddComponent<CharacterStatModifiers>();
            var blockHolder = new GameObject("Block");
            blockHolder.transform.SetParent(card.transform);
            blockHolder.SetActive(false);
            var block = blockHolder.AddComponent<Block>();
            var custom = card.AddComponent<T>();
            info.cardName = custom.GetTitle();
            info.cardDestription = custom.GetDescription();
            custom.SetupCard(info, gun, cardStats, statModifiers, block);
            Built.Add(info);
            callback?.Invoke(info);
        }
    }
}
