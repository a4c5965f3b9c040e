/*
 * Holds one alert's id, title, link and text, all fixed at construction; the Ignore flag is the
 * only value that can change afterwards.
 */
namespace ducapi
{
    public class DucAlert
    {
        private int id;
        private string title;
        private string link;
        private string text;
        private bool ignore;

        public int Id
        {
            get { return id; }
        }
        public string Link
        {
            get { return link; }
        }
        public string Text
        {
            get { return text; }
        }
        public string Title
        {
            get { return title; }
        }
        /// <summary>
        /// Ignore is the only writable member, so an alert can be flagged in place without building
        /// a new object.
        /// </summary>
        public bool Ignore
        {
            get { return ignore; }
            set { ignore = value; }
        }

        private DucAlert() { }

        public DucAlert(int id, string title, string link, string text)
        {
            this.id = id;
            this.title = title;
            this.link = link;
            this.text = text;
        }
    }
}
