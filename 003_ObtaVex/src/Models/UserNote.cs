/*
 * Models a user note as an observable object with a title, content, category, colour and created
 * and modified dates. Each setter raises PropertyChanged for its own property only. The three
 * read-only display properties are computed on each read and excluded from JSON, and they raise no
 * change events themselves.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace ObtaVex.Models
{
    public class UserNote : INotifyPropertyChanged
    {
        private int _id;
        private string _title = "";
        private string _content = "";
        /// <summary>
        /// New notes start in the "General" category with the colour "#FFFFFF".
        /// </summary>
        private string _category = "General";
        private DateTime _createdDate;
        private DateTime _modifiedDate;
        private string _color = "#FFFFFF";

        public int Id
        {
            get => _id;
            set
            {
                _id = value;
                OnPropertyChanged(nameof(Id));
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public string Content
        {
            get => _content;
            set
            {
                _content = value;
                OnPropertyChanged(nameof(Content));
            }
        }

        public string Category
        {
            get => _category;
            set
            {
                _category = value;
                OnPropertyChanged(nameof(Category));
            }
        }

        public DateTime CreatedDate
        {
            get => _createdDate;
            set
            {
                _createdDate = value;
                OnPropertyChanged(nameof(CreatedDate));
            }
        }

        /// <summary>
        /// Setting this notifies ModifiedDate only, so a view bound to ModifiedDisplay is not told
        /// to refresh.
        /// </summary>
        public DateTime ModifiedDate
        {
            get => _modifiedDate;
            set
            {
                _modifiedDate = value;
                OnPropertyChanged(nameof(ModifiedDate));
            }
        }

        public string Color
        {
            get => _color;
            set
            {
                _color = value;
                OnPropertyChanged(nameof(Color));
            }
        }

        /// <summary>
        /// Formats as day-month-year with a 24-hour clock, e.g. "05-03-2024 14:07".
        /// </summary>
        [JsonIgnore]
        public string CreatedDisplay => CreatedDate.ToString("dd-MM-yyyy HH:mm");

        [JsonIgnore]
        public string ModifiedDisplay => ModifiedDate.ToString("dd-MM-yyyy HH:mm");

        /// <summary>
        /// Content longer than 100 characters becomes its first 100 characters plus "...". A
        /// 150-character note gives 103 characters, and a note of exactly 100 is returned
        /// unchanged.
        /// </summary>
        [JsonIgnore]
        public string Preview => Content.Length > 100 ? Content[..100] + "..." : Content;

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
