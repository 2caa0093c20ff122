/*
 * Immutable identifier and title of a template topic, stored unchecked by the constructor.
 */
namespace ElraNex.Core.Editing
{
    public sealed class FormulaTemplateTopic
    {
        public FormulaTemplateTopic(string id, string title)
        {
            Id = id;
            Title = title;
        }

        public string Id { get; }
        public string Title { get; }
    }
}
