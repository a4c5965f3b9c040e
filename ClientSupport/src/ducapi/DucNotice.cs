namespace ducapi
{
    /// <summary>
    /// A notice issued by the service
    /// </summary>
    public class DucNotice
    {
        int id;
        /// <summary>
        /// the notice id
        /// </summary>
        public int Id { get { return id; } }

        string link;
        /// <summary>
        /// the link that belongs to the notice
        /// </summary>
        public string Link { get { return link; } }

        string text;
        /// <summary>
        /// the text of the notice
        /// </summary>
        public string Text { get { return text; } }

        string title;
        /// <summary>
        /// the title of the notice
        /// </summary>
        public string Title { get { return title; } }

        bool ignore;
        /// <summary>
        /// whether the notice is ignored
        /// </summary>
        public bool Ignore { get { return ignore; } set { ignore = value; } }

        /// <summary>
        /// Private, so outside code builds notices only through the public constructor; Ignore is
        /// the only value that can change afterwards.
        /// </summary>
        DucNotice() { }

        /// <summary>
        /// Builds a notice
        /// </summary>
        /// <param name="id">the notice id</param>
        /// <param name="title">the notice title</param>
        /// <param name="link">the link that belongs to the notice</param>
        /// <param name="text">the text of the notice</param>
        public DucNotice(int id, string title, string link, string text)
        {
            // The parameter order is title before link, unlike the field order; swapped arguments
            // still compile.
            this.id = id;
            this.title = title;
            this.link = link;
            this.text = text;
        }
    }
}
