/*
 * Holds a level row's widgets and its level data; a LevelId of -1 marks a row that is still
 * pending creation.
 */
using UnityEngine;
using UnityEngine.UI;
namespace DordaTra
{
    public class UILevelItem : MonoBehaviour
    {
        public Image Background;
        public Text NameLabel;
        public InputField Input;
        public Button EditButton;
        public Button DeleteButton;

        public long LevelId { get; set; }

        public bool IsPendingNewItem { get { return LevelId == -1; } }

        public LevelData LevelInfo;
    }

}
