/*
 * Runs as a plugin that reads a query from the execution context, takes a request out of the
 * query's first condition value and answers it with account entities placed in the output
 * collection. Execute gets the query, converting FetchXML to a QueryExpression first, splits that
 * value on '%' and passes the pieces to PrepareResponse. Each piece holding the license key,
 * action type and request markers is deserialized, its license is checked, and it is sent to a
 * nearby-accounts search or a route optimization. Every exception is traced in Execute and not
 * rethrown.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.Registration;
using TelriNia.Xrm.PowerPlatform.PowerSalesToolBelt.Plugins.Helpers;
using TelriNia.Xrm.PowerPlatform.PowerSalesToolBelt.Plugins.Models;
using System;
using System.Collections.Generic;

namespace TelriNia.Xrm.PowerPlatform.PowerSalesToolBelt.Plugins
{
    public class PerformAction : IPlugin
    {
        /// <summary>
        /// Set from the context in GetQueryExpressionFromContext and read by the license check in
        /// PrepareResponse; being static, the value is shared by every instance and overwritten on
        /// each run.
        /// </summary>
        private static Guid OrgId;
        private static string OrgName;
        /// <summary>
        /// Product name sent with the license key to the license check.
        /// </summary>
        private static string ProductName = "PST";

        public void Execute(IServiceProvider pvdr)
        {
            var tracer = (ITracingService)pvdr.GetService(typeof(ITracingService));
            var context = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            var svcFac = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            var service = svcFac.CreateOrganizationService(null);

            try
            {
                tracer.Trace($"Started Executing PerformAction Plugin at {DateTime.UtcNow}");
                // Without a query parameter there is nothing to read; the return still passes
                // through finally, so the completion trace is written.
                if (context.InputParameters == null || !context.InputParameters.Contains(Constants.Query)) return;

                // Must run before PrepareResponse, because it stores OrgId and OrgName, which the
                // license check reads.
                var qry = GetQueryExpressionFromContext(context, service, tracer);
                string[] PrimaryConditionValues = GetPrimaryConditionValues(qry, tracer);
                PrepareResponse(PrimaryConditionValues, context, service, tracer);
                
            }
            catch (NoCurrentRegistrationException NoRegEx)
            {
                // NoCurrentRegistrationException is caught before the general handler so its trace
                // gets its own message; in both cases the exception is swallowed, and any entities
                // already added to the output collection stay there.
                tracer.Trace($"{Constants.NoKeyRegistered}" + NoRegEx.ToString());
            }
            catch (Exception ex)
            {
                tracer.Trace($"{Constants.Error}" + ex.ToString());
            }
            finally
            {
                tracer.Trace("Completed Executing PerformAction Plugin");
            }
        }

        /// <summary>
        /// Walks the split pieces in order; only a piece containing all three markers is treated as
        /// a request, and every such piece adds its accounts to the same output collection, so two
        /// request pieces give combined results.
        /// </summary>
        private void PrepareResponse(string[] PrimaryConditionValues, IPluginExecutionContext context, IOrganizationService service, ITracingService tracer)
        {
            List<Entity> Accounts = null;
            if (PrimaryConditionValues != null)
            {
                
                for (int i = 0; i < PrimaryConditionValues.Length; i++)
                {
                    tracer.Trace(PrimaryConditionValues[i]);
                    if (PrimaryConditionValues[i].Contains(Constants.LicenseKey))
                    {
                        if (PrimaryConditionValues[i].Contains(Constants.ActionType))
                        {
                            if (PrimaryConditionValues[i].Contains(Constants.Request))
                            {
                                tracer.Trace($"{Constants.PerformActionRequest}");
                                PerformActionRequest RequestObj = JSONSerialization.DeSerializeJson<PerformActionRequest>(PrimaryConditionValues[i]);
                                tracer.Trace($"{Constants.VerifyingLicenseKeyAndFeatureFlag}");
                                // An exception from the license check leaves this method and is
                                // traced in Execute, so no accounts are added for this piece or
                                // any later one.
                                LicenseKeyStatus.ValidateKeyGetExpirationDate(RequestObj.LicenseKey, OrgId, OrgName, ProductName);
                                // Reset for each piece so that an action type matching neither
                                // branch yields no accounts; CreateResponseForAccountsAction is
                                // still called and makes sure the output collection exists.
                                Accounts = null;
                                if (RequestObj.ActionType == Constants.NearbyAccounts)
                                {
                                    Accounts = PerformNearByAccountsAction(RequestObj, service, tracer);
                                }
                                else if (RequestObj.ActionType == Constants.RouteOptimizationRequest)
                                {
                                    Accounts = PerformRouteOptimizationAction(RequestObj, tracer);
                                }

                                CreateResponseForAccountsAction(context, Accounts);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the query as a QueryExpression: FetchXML is converted through a
        /// FetchXmlToQueryExpressionRequest, a QueryExpression is returned as it is, and any other
        /// type gives null, which GetPrimaryConditionValues treats as having no conditions.
        /// </summary>
        private QueryExpression GetQueryExpressionFromContext(IPluginExecutionContext context, IOrganizationService service, ITracingService tracer)
        {
            OrgId = context.OrganizationId;
            OrgName = context.OrganizationName;

            // Checking if there is a query, this is a FetchXML or Query expression
            if (context.InputParameters[Constants.Query] is FetchExpression)
            {
                tracer.Trace($"{Constants.FetchXMLGettingConvertedToQryExpression}");
                FetchExpression FetchQry = (context.InputParameters[Constants.Query] as FetchExpression);
                FetchXmlToQueryExpressionRequest FetchRequest = new FetchXmlToQueryExpressionRequest { FetchXml = FetchQry.Query };
                return (service.Execute(FetchRequest) as FetchXmlToQueryExpressionResponse).Query;
            }
            else if (context.InputParameters[Constants.Query] is QueryExpression)
            {
                tracer.Trace($"{Constants.QueryExpression}");
                return context.InputParameters[Constants.Query] as QueryExpression;
            }
            return null;
        }

        private string[] GetPrimaryConditionValues(QueryExpression qry, ITracingService tracer)
        {
            if (qry != null && qry.Criteria != null && qry.Criteria.Conditions.Count > 0)
            {
                tracer.Trace($"{Constants.ReadingValuesFromConditions}");
                // Only the first value of the first top-level condition is read; splitting on '%'
                // turns a value of "%X%" into the pieces "", "X" and "", and only pieces
                // containing the markers are used later.
                return qry.Criteria.Conditions[0].Values[0].ToString().Split('%');
            }

            tracer.Trace($"{Constants.NoConditions}");

            return null;
        }

        /// <summary>
        /// Appends to the result collection when the query already produced one, otherwise creates
        /// an empty one and registers it, so after this call the output parameter holds an
        /// EntityCollection even when no accounts were found.
        /// </summary>
        private void CreateResponseForAccountsAction(IPluginExecutionContext context, List<Entity> Accounts)
        {
            //Create response parameter in context
            EntityCollection response;
            if (context.OutputParameters.Contains(Constants.BusinessEntityCollection))
            {
                response = (EntityCollection)context.OutputParameters[Constants.BusinessEntityCollection];
            }
            else
            {
                response = new EntityCollection(new List<Entity>());
                context.OutputParameters[Constants.BusinessEntityCollection] = response;
            }
            if (Accounts != null && Accounts.Count > 0)
            {
                foreach (var account in Accounts)
                {
                    response.Entities.Add(account);
                }

            }
        }

        /// <summary>
        /// Builds a NearByAccounts helper from the request and returns the records it retrieves
        /// through the organization service; a null request gives null, which adds nothing to the
        /// response.
        /// </summary>
        private List<Entity> PerformNearByAccountsAction(PerformActionRequest request, IOrganizationService service,ITracingService tracer)
        {
            tracer.Trace($"{Constants.GetNearByAccounts}");
            if (request != null)
            {
                tracer.Trace($"{Constants.NearByAccountsRequestClass}");
                NearByAccounts NearByAccountsObj = new NearByAccounts(request, tracer);
                var nearByAccounts = NearByAccountsObj.RetrieveRecordsWithInXMiles(service);
                tracer.Trace($"{Constants.NearByAccounts} : " + nearByAccounts.Count.ToString());
                return nearByAccounts;

            }
            else
            {
                tracer.Trace($"{Constants.NearByAccountsRequestParameterNull}", request);
                return null;
            }
        }

        /// <summary>
        /// Copies the key, the account list and the start coordinates into a
        /// RouteOptimizationRequest, then calls the GetRoute extension with the configured account
        /// entity name to get one entity per listed account.
        /// </summary>
        private List<Entity> PerformRouteOptimizationAction(PerformActionRequest request, ITracingService tracer)
        {
            tracer.Trace($"{Constants.StartingRouteOptimization}");
            if (request != null)
            {
                RouteOptimizationRequest routeOptimizationRequest = new RouteOptimizationRequest();
                routeOptimizationRequest.BingMapsKey = request.BingMapsKey;
                routeOptimizationRequest.ListOfAccounts = request.ListOfAccounts;
                routeOptimizationRequest.Latitude = request.Latitude;
                routeOptimizationRequest.Longitude = request.Longitude;

                tracer.Trace($"{Constants.CallingRouteOptimization}");
                var routeOptimizationAccounts = routeOptimizationRequest.GetRoute(Constants.RouteOptimizationAccountEntity, tracer);
                tracer.Trace(string.Format(Constants.CompletedRouteOptimization, routeOptimizationAccounts.Count));
                return routeOptimizationAccounts;

            }
            else
            {
                tracer.Trace($"{Constants.RouteOptimizationParameterNull}", request);
                return null;
            }
        }
    }
}
