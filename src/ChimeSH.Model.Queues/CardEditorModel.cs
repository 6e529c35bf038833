namespace ChimeSH.Model.Queues
{
    /// <summary>The card designer page's model: the text resource (an Adaptive Card or text) being edited.</summary>
    public class CardEditorModel
    {
        /// <summary>
        /// Copies the three values once; later changes to the PreviewTextModel don't reach this
        /// model.
        /// </summary>
        public CardEditorModel(PreviewTextModel model)
        {
            TextResource = model.textResource;
            ContentType = model.ContentType;
            Type = model.type;
        }

        public string TextResource { get; }

        public string ContentType { get; }

        public int Type { get; }
    }
}
