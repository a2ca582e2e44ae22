/*
 * Plain classes that the library service's search and fetch JSON is read into, one property per
 * field. The reads use a snake_case lower naming policy, so LastName binds to last_name.
 */
namespace rallezo.Services.Integrations
{
    public class DanielsWork
    {
        /// <summary>
        /// Each null! initialiser only silences nullable warnings; a property whose field is absent
        /// from the JSON stays null at run time.
        /// </summary>
        public string Composer { get; set; } = null!;
        public string FirstName { get; set; } = null!;
        public string LastName { get; set; } = null!;
        public string Title { get; set; } = null!;
        public string Id { get; set; } = null!;
        public string ComposerDomoUid { get; set; } = null!;
        public string WorkDomoUid { get; set; } = null!;
    }
    
    
    public class DanielsWorkDetail
    {
        public string Formula { get; set; } = null!;
        public DanielsComposer Composer { get; set; } = null!;
        public string Title { get; set; } = null!;
        public string Domouid { get; set; } = null!;
    }
    

    public class DanielsComposer
    {
        public string Id { get; set; } = null!;
        public string FirstName { get; set; } = null!;
        public string LastName { get; set; } = null!;
        public string DomoUid { get; set; } = null!;
    }

    public class DanielsEnsemble
    {
        public string Abbreviation { get; set; } = null!;
        public string Count { get; set; } = null!;
        public string Order { get; set; } = null!;
    }
}
