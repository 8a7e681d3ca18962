/*
 * Maps a CategoryResult onto a category entry with a normal and a hover icon, copying every field
 * once in the constructor; the private setters keep the values fixed for outside code.
 */
using torsavia.Abstract;

namespace torsavia.Service
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class PluginCategory : IPluginCategory
    {
        public PluginCategory(CategoryResult category)
        {
            Id = category.Id;
            Name = category.Name;
            NormalIcon = category.Icon;
            OverIcon = category.HoverIcon;
            IsOnline = category.IsOnline;
        }

        public string Id { get;private set; }
        public string Name { get;private set; }
        public string NormalIcon { get;private set; }
        public string OverIcon { get;private set; }
        public bool IsOnline { get;private set; }
    }
}
