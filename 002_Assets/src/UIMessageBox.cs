/*
 * A message panel that sets its title, content and close-button text. It can hide itself after a
 * duration, counting down the whole seconds on the button.
 */
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

namespace DordaTra
{
    public class UIMessageBox : UIPanel
    {
        [SerializeField] private LocalizedString m_defaultTittleText;
        [SerializeField] private LocalizedString m_closeText;
        [SerializeField] private Text m_tittleLabel;
        [SerializeField] private Text m_buttonLabel;
        [SerializeField] private Text m_tipContent;

        private bool m_autoClose = false;
        private float m_lastShowTime;

        private float m_autoCloseDuration;

        public void Show(string tipTittle, string tipContent, float autoCloseDuration = -1f)
        {
            m_tittleLabel.text = tipTittle;
            m_tipContent.text = tipContent;
            m_buttonLabel.text = m_closeText;
            // A duration of zero or less (default -1) turns auto close off, and the button keeps
            // the plain close text.
            m_autoClose = autoCloseDuration > 0f;
            m_autoCloseDuration = autoCloseDuration;
            m_lastShowTime = Time.time;
            Visible = true;
        }

        public void Show(string tipText, float autoCloseDuration = -1f)
        {
            Show(m_defaultTittleText, tipText, autoCloseDuration);
        }

        void UpdateButtonDisplay()
        {
            // Remaining time. For example, a 5 s box shown at 10.0 has 2.4 left at 12.6, which the
            // label shows as the close text plus "(2s)".
            float deltaTime = m_autoCloseDuration - (Time.time - m_lastShowTime);
            if (deltaTime < 0)
            {
                // When time runs out the panel hides and Update stops refreshing; this last pass
                // still sets the label, clamped to 0s.
                Visible = false;
            }

            int sec = Mathf.Max(0, Mathf.RoundToInt(deltaTime));
            m_buttonLabel.text = string.Format("{0}({1}s)", m_closeText, sec);
        }

        private void Update()
        {
            if (Visible && m_autoClose)
            {
                UpdateButtonDisplay();
            }
        }
    }
}
