using NationalInstruments.PackageManagement;
using NationalInstruments.SystemApi;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.ImportHardwareConfiguration.SystemManagement
{
    internal class HierarchicalItemCache<TBag, TModel>
        where TBag : IReadOnlyPropertyBag
        where TModel : ItemModel
    {
        private readonly Dictionary<string, TModel> _urisToModels = new Dictionary<string, TModel>();

        public HierarchicalItemCache(IEnumerable<TBag> bags, Func<TBag, TModel> modelCreationFactory)
        {
            PropertyBags = bags.Where(b => SystemApiHelpers.IsDiscoveredHardwareRelevant(b)).ToList();
            // Must follow the PropertyBags assignment, which the hierarchy is built from.
            TopLevelItemModels = CreateHierarchyForBags(modelCreationFactory).ToList();
        }

        /// <summary>
        /// Gets the property bags that may need to be added to parents.  In addition to being the models for items that need to
        /// be under a parent (this.TopLevelItemModels), this is the list of names related to child models.
        /// </summary>
        public IReadOnlyList<TBag> PropertyBags { get; }

        /// <summary>
        /// Gets the models that need to be added to a parent (can also be considered top-level items)
        /// </summary>
        public IReadOnlyList<TModel> TopLevelItemModels { get; }

        /// <summary>
        /// Gets the URIs to models available after the constructor has been run
        /// </summary>
        public IReadOnlyDictionary<string, TModel> UrisToModels => _urisToModels;

        private IEnumerable<TModel> CreateHierarchyForBags(Func<TBag, TModel> modelCreationFunction)
        {
            var groupedModels = CreateItemModelsGroupedByLinkInformation(modelCreationFunction);
            MatchParentsToChildren(groupedModels);
            AddExplicitParentChildRelationships();
            // Lazy, but the constructor's ToList evaluates it after both passes have run.
            return groupedModels.Values.SelectMany(x => x).Where(m => m.Parent == null);
        }

        private IDictionary<Tuple<AttrBusType, string>, IList<TModel>> CreateItemModelsGroupedByLinkInformation(Func<TBag, TModel> modelCreationFunction)
        {
            var groupedModels = new Dictionary<Tuple<AttrBusType, string>, IList<TModel>>();
            foreach (var bag in PropertyBags)
            {
                var itemModel = modelCreationFunction.Invoke(bag);
                // Every relevant bag, embedded content included, is registered by URI here so that
                // AddExplicitParentChildRelationships can find both parent and child. A duplicate
                // URI keeps the later model.
                _urisToModels[SystemApiHelpers.GetItemUri(itemModel.PropertyBag)] = itemModel;
                // Embedded content is not grouped by link, so link matching never reaches it and
                // it never appears in TopLevelItemModels.
                if (SystemApiHelpers.IsEmbeddedContent(bag))
                {
                    continue;
                }

                var connectsToBusType = SystemApiHelpers.GetConnectsToBusType(bag);
                var connectsToLinkName = (string)bag.GetPropertyOrDefault(AttributeTag.ConnectsToLinkName, string.Empty);
                // Tuple keys compare by value, so bags with equal bus type and link name share one
                // group. A missing link name groups under the empty string.
                var connectsToLinkKey = Tuple.Create(connectsToBusType, connectsToLinkName);
                if (!groupedModels.TryGetValue(connectsToLinkKey, out var linkedModels))
                {
                    linkedModels = new List<TModel>();
                    groupedModels[connectsToLinkKey] = linkedModels;
                }

                linkedModels.Add(itemModel);
            }

            return groupedModels;
        }

        /// <summary>
        /// Set the children associated with the given parent's provide link name.
        /// </summary>
        private void MatchParentsToChildren(IDictionary<Tuple<AttrBusType, string>, IList<TModel>> groupedModels)
        {
            var allModels = groupedModels.Values.SelectMany(x => x);
            foreach (var model in allModels)
            {
                var provideLinkName = (string)model.PropertyBag.GetPropertyOrDefault(AttributeTag.ProvidesLinkName, string.Empty);
                // An empty provided name is skipped, so the empty-name group is never claimed by
                // link matching.
                if (!string.IsNullOrEmpty(provideLinkName))
                {
                    // Uses the provided bus type so the key lines up with the connects-to keys
                    // built during grouping.
                    var connectsToLinkKey = Tuple.Create(SystemApiHelpers.GetProvidesBusType(model.PropertyBag), provideLinkName);
                    if (groupedModels.TryGetValue(connectsToLinkKey, out var children))
                    {
                        model.SetChildren(children);
                    }
                }
            }
        }

        private void AddExplicitParentChildRelationships()
        {
            foreach (var propertyBag in PropertyBags)
            {
                var embeddedParentUri = SystemApiHelpers.GetEmbeddedContentParentUri(propertyBag);
                if (!string.IsNullOrEmpty(embeddedParentUri) && UrisToModels.TryGetValue(embeddedParentUri, out var parentModel))
                {
                    // Expects the entry registered for this bag during grouping.
                    parentModel.AddChild(UrisToModels[SystemApiHelpers.GetItemUri(propertyBag)]);
                }
            }
        }
    }
}
