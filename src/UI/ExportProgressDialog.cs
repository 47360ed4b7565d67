using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxriTor.DOUGA.UI
{
    /// <summary>
    /// Modal overlay for long jobs (export, concatenation, thumbnails): a title, a progress bar, a
    /// status line and a Cancel button.
    /// </summary>
    public class ExportProgressDialog
    {
        private VisualElement _overlay;
        private Label _titleLabel;
        private ProgressBar _progressBar;
        private Label _statusLabel;
        private Button _cancelButton;
        private Action _onCancel;

        /// <summary>
        /// Builds the overlay, hidden, as the last child of root so that it covers the whole UI.
        /// </summary>
        public void Setup(VisualElement root)
        {
            _overlay = new VisualElement { name = "ExportProgressOverlay" };
            _overlay.style.position = Position.Absolute;
            _overlay.style.left = 0; _overlay.style.top = 0; _overlay.style.right = 0; _overlay.style.bottom = 0;
            _overlay.style.backgroundColor = new Color(0f, 0f, 0f, 0.7f);
            _overlay.style.alignItems = Align.Center;
            _overlay.style.justifyContent = Justify.Center;
            _overlay.style.display = DisplayStyle.None;

            var panel = new VisualElement { name = "ExportProgressPanel" };
            panel.style.width = 400;
            panel.style.paddingLeft = 20; panel.style.paddingRight = 20; panel.style.paddingTop = 20; panel.style.paddingBottom = 20;
            panel.style.backgroundColor = new Color(0.2f, 0.2f, 0.2f, 1f);

            _titleLabel = new Label { name = "ExportProgressTitle" };
            _titleLabel.style.fontSize = 18;
            _titleLabel.style.color = Color.white;
            _titleLabel.style.unityFontStyleAndWeight = FontStyle.Bold;

            _progressBar = new ProgressBar { name = "ExportProgressPercent" };

            _statusLabel = new Label { name = "ExportProgressStatus" };
            _statusLabel.style.color = Color.white;

            _cancelButton = new Button(() => _onCancel?.Invoke()) { name = "ExportCancelButton", text = "Cancel" };

            panel.Add(_titleLabel);
            panel.Add(_progressBar);
            panel.Add(_statusLabel);
            panel.Add(_cancelButton);
            _overlay.Add(panel);
            root.Add(_overlay);
        }

        /// <summary>
        /// Shows the overlay at 0 % with an empty status. The Cancel button calls onCancel and
        /// leaves hiding to the caller; with a null onCancel there is no Cancel button.
        /// </summary>
        public void Show(string title, Action onCancel)
        {
            _onCancel = onCancel;
            _titleLabel.text = title;
            _statusLabel.text = "";
            SetPercent(0);
            _cancelButton.style.display = onCancel != null ? DisplayStyle.Flex : DisplayStyle.None;
            _overlay.style.display = DisplayStyle.Flex;
            _overlay.BringToFront();
        }

        /// <summary>
        /// percent runs from 0 to 100; a null status keeps the current status text.
        /// </summary>
        public void UpdateProgress(float percent, string status = null)
        {
            SetPercent(percent);
            if (status != null) _statusLabel.text = status;
        }

        public void Hide()
        {
            _overlay.style.display = DisplayStyle.None;
            _onCancel = null;
        }

        private void SetPercent(float percent)
        {
            _progressBar.value = percent;
            _progressBar.title = $"{Mathf.RoundToInt(percent)}%";
        }
    }
}
