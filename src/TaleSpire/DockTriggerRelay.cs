/*
 * Receives the dock's open callback for this entry. It posts work through Plugin.EnqueueMainThread
 * that clears the container's selected panel with SelectPanel(null) and then runs the supplied
 * action, which the host wires to Toggle.
 */
using UnityEngine;

namespace TSTerrainGenerator.TaleSpire
{
    internal sealed class DockTriggerRelay : MonoBehaviour, UIContainerContent.IOnOpen
    {
        private UI_BorderContainer _container;
        private System.Action _onTriggered;

        public void Initialize(UI_BorderContainer container, System.Action onTriggered)
        {
            _container = container;
            _onTriggered = onTriggered;
        }

        public void OnOpen()
        {
            Plugin.EnqueueMainThread(() =>
            {
                if (_container != null)
                {
                    _container.SelectPanel(null);
                }
                _onTriggered?.Invoke();
            });
        }
    }
}
