/*
 * Returns whether B is down for one hand, locking each hand to either the controller's _bButton
 * field or GetBButton(). Each hand has its own probe timer, so a probe for one hand never delays the
 * other's.
 */
using Il2CppSLZ.Marrow;

namespace QuestRagdoll;

// Reads B either from the controller field or from GetBButton(). Each hand locks
// to whichever source first reports a press. Until then, the method is probed at
// most every 50 ms while the field stays up.
internal sealed class ButtonReader
{
    private Source left, right;
    private readonly double[] nextProbe = new double[2];

    internal bool Down(BaseController controller, bool isRight, double now)
    {
        bool field = controller._bButton;
        Source current = isRight ? right : left;
        if (current == Source.Field) return field;
        if (current == Source.Method) return controller.GetBButton();

        ref double next = ref nextProbe[isRight ? 1 : 0];
        if (!field && now < next) return false;
        next = now + 0.05;

        if (!field && !controller.GetBButton()) return false;
        // When both report a press the field wins, so a hand locks to the method only when the
        // field read false and GetBButton() returned true.
        current = field ? Source.Field : Source.Method;
        if (isRight) right = current; else left = current;
        return true;
    }

    private enum Source { Unproven, Field, Method }
}
