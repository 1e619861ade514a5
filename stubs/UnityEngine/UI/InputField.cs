// Stands in for Unity's UnityEngine.UI.InputField (legacy text): an editable text (limited, validated and masked by its content type) shown through its text
// component and placeholder, focused by click, select or ActivateInputField, typed into from Input.inputString while focused (Backspace deletes,
// Enter submits a single line, Escape cancels), firing onValueChanged, onSubmit, onEndEdit, onSelect and onDeselect.
namespace UnityEngine.UI
{
    public class InputField : EditableText<Text>
    {
        protected override void Show(Text label, string text) => label.text = text;
    }
}
