/*
 * Builds and shows a media popup through the UIManager singleton's PopupMedia, with a primary
 * button on every popup and an optional secondary one. The connection variant only supplies a
 * fixed message to the general method.
 */
using System;
using System.Collections.Generic;
using QuanoRen.Core.Helpers;
using UnityEngine;
using QuanoRen.Patterns;
using QuanoRen.UIToolkit;

namespace QuanoRen {
  public class AlertManager : JigSingleton<AlertManager> {
    public static void ShowNativeAlert(string title, string message, string yesButtonText = null,
        Action yesAction = null, string noButtonText = null, Action noAction = null,
        bool includeContactUsString = false, Sprite sprite = null, bool hideOnExternClick = true) {
      // A null or empty message logs an error and shows nothing. The title is not checked.
      if (message.IsNullOrEmpty()) {
        Debug.LogError("Tried to display popup without a message.");
        return;
      }

      var contactUsText = includeContactUsString ? "\n" + Errors.GenericContactUsString() : "";
      var popupMedia = JigSingleton<UIManager>.Instance.PopupMedia;
      // Configure runs before SetMediaImage and Show. Every alert passes PopupType.None and the
      // same opt-out text.
      popupMedia.Configure(title, message + contactUsText, PopupType.None, false, "Don't show this again", hideOnExternClick);
      if (sprite != null) {
        popupMedia.SetMediaImage(sprite.texture);
      }

      // A null or empty yes text falls back to "Ok", so a primary button is always present.
      var popupButtons = new List<PopupButton> {
        PopupButton.Primary(yesButtonText.IsNullOrEmpty() ? "Ok" : yesButtonText, yesAction)
      };

      // The secondary button is added only when its text is non-empty; a noAction without text is
      // dropped.
      if (!noButtonText.IsNullOrEmpty()) {
        popupButtons.Add(PopupButton.Secondary(noButtonText, noAction));
      }

      popupMedia.Show(popupButtons.ToArray());
    }

    public static void ShowGenericConnectionAlert(string title, bool includeContactUsString = false) {
      // The contact text is appended here rather than through the flag, so it appears once.
      var contactUsText = includeContactUsString ? "\n" + Errors.GenericContactUsString() : "";
      ShowNativeAlert(title, "Couldn't connect to QuanoRen servers. Please check your internet connection and try again." + contactUsText);
    }
  }
}
