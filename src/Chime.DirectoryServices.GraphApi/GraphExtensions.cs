/*
 * Collects every item of a Microsoft Graph collection response, across all of its pages, into one
 * list by applying a selector to each item. Each typed public wrapper funnels into Paged. Single
 * adapts a selector that yields one result per item to the list-returning async form that Paged
 * takes. The file also maps NameProperty values to User and Group properties and tells whether a
 * group is a team.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Chime.Enums;
using Microsoft.Graph;

namespace Chime.DirectoryServices.GraphApi
{
    /// <summary>
    /// Reads every page of a Graph collection response, and maps <see cref="NameProperty"/> to users' and groups' properties.
    /// </summary>
    public static class GraphExtensions
    {
        public static Task<List<TResult>> PagedUserResults<TResult>(this ICollectionPage<User> page, Func<User, TResult> selector)
        {
            return Paged(page, Single(selector));
        }

        public static Task<List<TResult>> PagedGroupResults<TResult>(this ICollectionPage<Group> page, Func<Group, TResult> selector)
        {
            return Paged(page, Single(selector));
        }

        /// <summary>
        /// The selector may await further Graph calls and return several results for one group, or
        /// none. Paged appends them in order, so the output is flat rather than a list per group.
        /// </summary>
        public static Task<List<TResult>> PagedGroupResults<TResult>(this ICollectionPage<Group> page, Func<Group, Task<List<TResult>>> selector)
        {
            return Paged(page, selector);
        }

        public static Task<List<TResult>> PagedChannelResults<TResult>(this ICollectionPage<Channel> page, Func<Channel, TResult> selector)
        {
            return Paged(page, Single(selector));
        }

        public static Task<List<TResult>> PagedPresenceResults<TResult>(this ICollectionPage<Presence> page, Func<Presence, TResult> selector)
        {
            return Paged(page, Single(selector));
        }

        /// <summary>
        /// Members arrive as DirectoryObject, so the selector decides for each object what it
        /// yields; an empty list drops that object.
        /// </summary>
        public static Task<List<TResult>> PageMemberResults<TResult>(this ICollectionPage<DirectoryObject> page, Func<DirectoryObject, Task<List<TResult>>> selector)
        {
            return Paged(page, selector);
        }

        /// <summary>
        /// NameProperty has no equality override, so these checks compare references, and only the
        /// static instances match. Any property without a mapping here, such as Description, gives
        /// null.
        /// </summary>
        public static string GetProperty(this User user, NameProperty property)
        {
            if (property == NameProperty.SipUri)
            {
                return user.UserPrincipalName == null ? null : "sip:" + user.UserPrincipalName;
            }

            if (property == NameProperty.DisplayName || property == NameProperty.CN)
            {
                return user.DisplayName;
            }

            if (property == NameProperty.FirstName)
            {
                return user.GivenName;
            }

            if (property == NameProperty.LastName)
            {
                return user.Surname;
            }

            if (property == NameProperty.Mail)
            {
                return user.Mail;
            }

            if (property == NameProperty.SamAccountName)
            {
                // SamAccountName reads the same field as SipUri, but without the prefix.
                return user.UserPrincipalName;
            }

            return property == NameProperty.UniqueName ? user.Id : null;
        }

        /// <summary>
        /// Groups have no SIP URI, first name or last name, so those properties give null.
        /// SamAccountName reads MailNickname here.
        /// </summary>
        public static string GetProperty(this Group group, NameProperty property)
        {
            if (property == NameProperty.DisplayName || property == NameProperty.CN)
            {
                return group.DisplayName;
            }

            if (property == NameProperty.Description)
            {
                return group.Description;
            }

            if (property == NameProperty.Mail)
            {
                return group.Mail;
            }

            if (property == NameProperty.SamAccountName)
            {
                return group.MailNickname;
            }

            return property == NameProperty.UniqueName ? group.Id : null;
        }

        public static bool IsTeam(this Group group)
        {
            // If ResourceProvisioningOptions is null, for example because the response did not
            // include it, the ?. and == true make the result false instead of throwing.
            return group.ResourceProvisioningOptions?.Contains("Team") == true;
        }

        private static Func<T, Task<List<TResult>>> Single<T, TResult>(Func<T, TResult> selector)
        {
            // No asynchronous work is involved: the result is wrapped in an already-completed
            // task.
            return item => Task.FromResult(new List<TResult> { selector(item) });
        }

        /// <summary>
        /// Items are awaited one at a time, so the results keep page order and item order. A null
        /// page gives an empty list. For example, pages of 100 and 20 users give 120 results after
        /// one extra GetAsync.
        /// </summary>
        private static async Task<List<TResult>> Paged<T, TResult>(ICollectionPage<T> page, Func<T, Task<List<TResult>>> selector)
        {
            var results = new List<TResult>();
            while (page != null)
            {
                foreach (var item in page.CurrentPage)
                {
                    results.AddRange(await selector(item));
                }

                // NextPageRequest is null on the last page, which ends the loop. Otherwise the
                // request fetches the next page, and the loop repeats on it.
                page = page.NextPageRequest == null ? null : await page.NextPageRequest.GetAsync();
            }

            return results;
        }
    }
}
