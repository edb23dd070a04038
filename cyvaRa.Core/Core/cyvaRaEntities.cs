/*
 * An Entity Framework ObjectContext that exposes one typed ObjectSet for each entity class in
 * Entities.cs, built from the model named by the cyvaRaEntities connection string. Each set is
 * created on first access and cached in its backing field, so repeated reads within one context
 * return the same set. The AddTo methods queue a new entity on its set, and nothing reaches the
 * database until SaveChanges is called on the context.
 */
using System.Data.Entity.Core.Objects;

namespace cyvaRa.Core
{
    /// <summary>
    /// 实体容器（模型见 Data/cyvaRaModel.csdl、.ssdl、.msl）
    /// </summary>
    public class cyvaRaEntities : ObjectContext
    {
        /// <summary>
        /// The first argument names a connection string entry in configuration. The second is the
        /// default container name used to resolve the entity set names passed to CreateObjectSet.
        /// </summary>
        public cyvaRaEntities() : base("name=cyvaRaEntities", "cyvaRaEntities")
        {
        }

        /// <summary>
        /// The same lazy pattern repeats for every set. The name given to CreateObjectSet must
        /// match the entity set name in the model, and the cache belongs to this context instance
        /// only.
        /// </summary>
        public ObjectSet<yy_News> yy_News { get { return _yy_News ?? (_yy_News = CreateObjectSet<yy_News>("yy_News")); } }
        private ObjectSet<yy_News> _yy_News;
        /// <summary>
        /// AddObject marks the entity as Added in this context; the insert happens only on
        /// SaveChanges.
        /// </summary>
        public void AddToyy_News(yy_News entity) { yy_News.AddObject(entity); }
        public ObjectSet<yy_Product> yy_Product { get { return _yy_Product ?? (_yy_Product = CreateObjectSet<yy_Product>("yy_Product")); } }
        private ObjectSet<yy_Product> _yy_Product;
        public void AddToyy_Product(yy_Product entity) { yy_Product.AddObject(entity); }
        public ObjectSet<yy_News_Type> yy_News_Type { get { return _yy_News_Type ?? (_yy_News_Type = CreateObjectSet<yy_News_Type>("yy_News_Type")); } }
        private ObjectSet<yy_News_Type> _yy_News_Type;
        public void AddToyy_News_Type(yy_News_Type entity) { yy_News_Type.AddObject(entity); }
        public ObjectSet<yy_Product_Type> yy_Product_Type { get { return _yy_Product_Type ?? (_yy_Product_Type = CreateObjectSet<yy_Product_Type>("yy_Product_Type")); } }
        private ObjectSet<yy_Product_Type> _yy_Product_Type;
        public void AddToyy_Product_Type(yy_Product_Type entity) { yy_Product_Type.AddObject(entity); }
        public ObjectSet<yy_Page> yy_Page { get { return _yy_Page ?? (_yy_Page = CreateObjectSet<yy_Page>("yy_Page")); } }
        private ObjectSet<yy_Page> _yy_Page;
        public void AddToyy_Page(yy_Page entity) { yy_Page.AddObject(entity); }
        public ObjectSet<yy_Page_Type> yy_Page_Type { get { return _yy_Page_Type ?? (_yy_Page_Type = CreateObjectSet<yy_Page_Type>("yy_Page_Type")); } }
        private ObjectSet<yy_Page_Type> _yy_Page_Type;
        public void AddToyy_Page_Type(yy_Page_Type entity) { yy_Page_Type.AddObject(entity); }
        /// <summary>
        /// yy_Page_BuildTask, yy_SiteSetting, yy_User and yy_Statistics have no AddTo helper, so
        /// new rows for them go through the set's AddObject directly.
        /// </summary>
        public ObjectSet<yy_Page_BuildTask> yy_Page_BuildTask { get { return _yy_Page_BuildTask ?? (_yy_Page_BuildTask = CreateObjectSet<yy_Page_BuildTask>("yy_Page_BuildTask")); } }
        private ObjectSet<yy_Page_BuildTask> _yy_Page_BuildTask;
        public ObjectSet<yy_Platforms> yy_Platforms { get { return _yy_Platforms ?? (_yy_Platforms = CreateObjectSet<yy_Platforms>("yy_Platforms")); } }
        private ObjectSet<yy_Platforms> _yy_Platforms;
        public void AddToyy_Platforms(yy_Platforms entity) { yy_Platforms.AddObject(entity); }
        public ObjectSet<yy_SiteSetting> yy_SiteSetting { get { return _yy_SiteSetting ?? (_yy_SiteSetting = CreateObjectSet<yy_SiteSetting>("yy_SiteSetting")); } }
        private ObjectSet<yy_SiteSetting> _yy_SiteSetting;
        public ObjectSet<yy_User> yy_User { get { return _yy_User ?? (_yy_User = CreateObjectSet<yy_User>("yy_User")); } }
        private ObjectSet<yy_User> _yy_User;
        public ObjectSet<yy_SinglePage> yy_SinglePage { get { return _yy_SinglePage ?? (_yy_SinglePage = CreateObjectSet<yy_SinglePage>("yy_SinglePage")); } }
        private ObjectSet<yy_SinglePage> _yy_SinglePage;
        public void AddToyy_SinglePage(yy_SinglePage entity) { yy_SinglePage.AddObject(entity); }
        public ObjectSet<yy_FriendLink> yy_FriendLink { get { return _yy_FriendLink ?? (_yy_FriendLink = CreateObjectSet<yy_FriendLink>("yy_FriendLink")); } }
        private ObjectSet<yy_FriendLink> _yy_FriendLink;
        public void AddToyy_FriendLink(yy_FriendLink entity) { yy_FriendLink.AddObject(entity); }
        public ObjectSet<yy_Banner> yy_Banner { get { return _yy_Banner ?? (_yy_Banner = CreateObjectSet<yy_Banner>("yy_Banner")); } }
        private ObjectSet<yy_Banner> _yy_Banner;
        public void AddToyy_Banner(yy_Banner entity) { yy_Banner.AddObject(entity); }
        public ObjectSet<yy_Statistics> yy_Statistics { get { return _yy_Statistics ?? (_yy_Statistics = CreateObjectSet<yy_Statistics>("yy_Statistics")); } }
        private ObjectSet<yy_Statistics> _yy_Statistics;
    }
}
