// Stand-in for the CRM platform's organization service: an in-memory store of entities that
// answers Create, Retrieve, Update and RetrieveMultiple of a QueryExpression, handing out copies
// as a server does.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace CrmPlatform
{
    public class OrganizationService : IOrganizationService
    {
        private readonly Dictionary<Guid, Entity> store = new Dictionary<Guid, Entity>();

        public Guid Create(Entity entity)
        {
            var id = entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id;
            var stored = new Entity(entity.LogicalName, id);
            stored.Attributes.AddRange(entity.Attributes);
            store.Add(id, stored);
            return id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            Entity entity;
            if (!store.TryGetValue(id, out entity) || entity.LogicalName != entityName)
            {
                // An unknown id or a wrong entity name throws InvalidOperationException in this
                // stub, whereas the platform throws FaultException<OrganizationServiceFault>.
                throw new InvalidOperationException(entityName + " With Id = " + id + " Does Not Exist");
            }
            return Copy(entity, columnSet);
        }

        public void Update(Entity entity)
        {
            var stored = store[entity.Id];
            foreach (var attribute in entity.Attributes)
            {
                stored[attribute.Key] = attribute.Value;
            }
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            // Only QueryExpression is handled; any other query fails the cast. The filter's Or
            // operator, nested filters, ordering, paging and link-entity columns are all ignored.
            var expression = (QueryExpression)query;
            var found = Of(expression.EntityName).Where(e => Matches(e, expression.Criteria)
                && expression.LinkEntities.All(link => Of(link.LinkToEntityName).Any(linked =>
                    Equals(Value(linked, link.LinkToAttributeName), Value(e, link.LinkFromAttributeName))
                    && Matches(linked, link.LinkCriteria))));
            return new EntityCollection(found.Select(e => Copy(e, expression.ColumnSet)).ToList());
        }

        private IEnumerable<Entity> Of(string entityName)
        {
            return store.Values.Where(e => e.LogicalName == entityName);
        }

        private static Entity Copy(Entity entity, ColumnSet columnSet)
        {
            var copy = new Entity(entity.LogicalName, entity.Id);
            foreach (var attribute in entity.Attributes)
            {
                if (columnSet.AllColumns || columnSet.Columns.Contains(attribute.Key))
                {
                    copy[attribute.Key] = attribute.Value;
                }
            }
            return copy;
        }

        /// <summary>
        /// The attribute's value as conditions compare it: a lookup as its id, a string without
        /// regard to case, and the primary key as the entity's id.
        /// </summary>
        private static object Value(Entity entity, string attributeName)
        {
            if (attributeName == entity.LogicalName + "id")
            {
                return entity.Id;
            }
            return Comparable(entity.Contains(attributeName) ? entity[attributeName] : null);
        }

        private static object Comparable(object value)
        {
            if (value is EntityReference)
            {
                return ((EntityReference)value).Id;
            }
            return value is string ? ((string)value).ToLowerInvariant() : value;
        }

        private static bool Matches(Entity entity, FilterExpression filter)
        {
            return filter.Conditions.All(condition =>
            {
                var value = Value(entity, condition.AttributeName);
                switch (condition.Operator)
                {
                    case ConditionOperator.Equal:
                        return Equals(value, Comparable(condition.Values[0]));
                    case ConditionOperator.In:
                        return condition.Values.Any(v => Equals(value, Comparable(v)));
                    default:
                        throw new NotSupportedException("Condition operator " + condition.Operator);
                }
            });
        }

        public void Delete(string entityName, Guid id)
        {
            // Delete, Execute, Associate and Disassociate all throw NotSupportedException in this
            // stub, whereas the platform carries them out.
            throw new NotSupportedException();
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            throw new NotSupportedException();
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }
    }

    public class OrganizationServiceFactory : IOrganizationServiceFactory
    {
        private readonly IOrganizationService service;

        public OrganizationServiceFactory(IOrganizationService service)
        {
            this.service = service;
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            // The user id is ignored and the one service is returned every time, whereas the
            // platform returns a service that runs as that user.
            return service;
        }
    }
}
