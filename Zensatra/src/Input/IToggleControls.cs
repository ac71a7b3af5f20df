/*
 * Toggle-mode controls, with separate trigger and grip overrides that can each be reset.
 */
namespace Zensatra.Input
{
    public interface IToggleControls
    {
        void SetTriggerToggleOverride(bool active, bool toggle);
        void SetGripToggleOverride(bool active, bool toggle);
        void ResetTrigger();
        void ResetGrip();
        void SetToggle(bool toggle);
        bool IsToggle();
    }
}
