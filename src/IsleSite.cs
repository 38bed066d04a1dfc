namespace RavenIsle
{
    // One named place of the isle's layout, in the isle's local metres.
    public class IsleSite
    {
        public string Id;
        public SiteKind Kind;
        public IsleRegion Region;
        public double X, Z;
        // The flat ground's radius, and how far the ground falls back from it to the land around.
        public double Flat;
        public double Fall = 12;
        public string Prefab;
        public string Name;
        public double Rot;
        public double TargetY;

        /// <summary>
        /// Fall keeps its default of 12 and TargetY stays 0 here; any other value has to be
        /// assigned after construction.
        /// </summary>
        public IsleSite(string id, SiteKind kind, IsleRegion region, double x, double z, double flat, string prefab, string name, double rot)
        {
            Id = id; Kind = kind; Region = region; X = x; Z = z; Flat = flat; Prefab = prefab; Name = name; Rot = rot;
        }
    }
}
