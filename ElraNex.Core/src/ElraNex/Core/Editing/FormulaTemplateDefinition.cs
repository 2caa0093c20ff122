/*
 * Immutable record of one formula template: the constructor stores its four strings as given,
 * without checks, and no member can change them later.
 */
namespace ElraNex.Core.Editing
{
    public sealed class FormulaTemplateDefinition
    {
        public FormulaTemplateDefinition(string id, string topicId, string title, string preview)
        {
            Id = id;
            TopicId = topicId;
            Title = title;
            Preview = preview;
        }

        public string Id { get; }
        public string TopicId { get; }
        public string Title { get; }
        public string Preview { get; }
    }

}
