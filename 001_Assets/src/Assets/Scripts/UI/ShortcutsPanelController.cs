/*
 * Builds the keyboard shortcut reference panel. On start, the controller chooses the platform's
 * command-key prefix and fills a list of feature-name and key pairs. It then instantiates one
 * prefab row per pair under the list container. Each row's ShortcutElement displays "Feature:
 * keys". For example, Replicate Position shows "Replicate Position: Ctrl+F2" on non-macOS
 * platforms.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ShortcutElement : MonoBehaviour
{
   [SerializeField] private Text _shortcutText;
   // Start is called before the first frame update
   void Start()
   {
        
   }

   // Update is called once per frame
   void Update()
   {
        
   }

   public void SetText(string text)
   {
      _shortcutText.text = text;
   }
}

public class ShortcutsPanelController : InterfaceElement
{
   private string pcKey = "Ctrl+";
   private string macKey = "⌘+";
   [SerializeField] GameObject _shortcutList;
   [SerializeField] GameObject _shortcutElementPrefab;
   List<ShortcutElementData> _shortcuts;
   // Start is called before the first frame update
   void Start()
   {
      _shortcuts = new List<ShortcutElementData>();

      string _cmdKey = "";
      // Only the macOS editor and the macOS player use the ⌘ prefix. Every other platform gets
      // Ctrl.
      if ((Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer))
         _cmdKey = macKey;
      else
         _cmdKey = pcKey;

      _shortcuts.Add(new ShortcutElementData("Replicate Position", _cmdKey+"F2"));
      _shortcuts.Add(new ShortcutElementData("Replicate Rotation", _cmdKey+"F3"));
      _shortcuts.Add(new ShortcutElementData("Replicate Scale", _cmdKey+"F4"));
      _shortcuts.Add(new ShortcutElementData("Replicate Label", _cmdKey+"F5"));
      _shortcuts.Add(new ShortcutElementData("Replicate Color", _cmdKey+"F6"));
      _shortcuts.Add(new ShortcutElementData("Replicate Root", _cmdKey+"F7"));
      _shortcuts.Add(new ShortcutElementData("Clear All Labels", _cmdKey+"F8"));
      _shortcuts.Add(new ShortcutElementData("Clear Texture", _cmdKey+"F9"));
      _shortcuts.Add(new ShortcutElementData("Cycle Cameras", _cmdKey+"F10"));
      // The root move, rotate and scale shortcuts are bare number keys with no modifier prefix.
      _shortcuts.Add(new ShortcutElementData("Move Root", "1"));
      _shortcuts.Add(new ShortcutElementData("Rotate Root", "2"));
      _shortcuts.Add(new ShortcutElementData("Scale Root", "3"));
      _shortcuts.Add(new ShortcutElementData("Copy Pos/Rot/Scale", _cmdKey+"5"));
      _shortcuts.Add(new ShortcutElementData("Paste Pos/Rot/Scale", _cmdKey+"6"));

      foreach (var _se in _shortcuts)
      {
         // Rows are created in list order, so the panel shows the shortcuts in the order they were
         // added. The prefab must carry a ShortcutElement, or the next line fails.
         GameObject _elem = Instantiate(_shortcutElementPrefab, _shortcutList.transform);
         _elem.GetComponent<ShortcutElement>().SetText(_se.FeatureName + ": "+ _se.Shortcut);
         _elem.name = _se.FeatureName;
      }
   }

   // Update is called once per frame
   void Update()
   {
        
   }
}

public class ShortcutElementData
{
   public string FeatureName;
   public string Shortcut;
   public ShortcutElementData(string featureName, string shortcut)
   {
      FeatureName = featureName;
      Shortcut = shortcut;
   }
}
