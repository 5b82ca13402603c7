/*
 * Keeps an in-memory, process-wide record of which user emails are logged in for each tenant, and
 * records login and logout events. Login and Loggedout update the shared static list and pass a
 * ConsoleEvent to the single ConsoleEventModel instance. CurrentLoggedSizeByTenantId and
 * isCurrentEmailUsingLicense only read the list, and Clean drops everything. Login creates a
 * tenant's entry only when none exists yet, and adds an email only when it is missing.
 */
using System;
using System.Collections.Generic;
using ValraNix.API.Models;
using ValraNix.API.Services;
using log4net;


namespace ValraNix.API.Entities {
    public static class TenantLoggedUserAmount
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public static string LockedBy = "";
        /// <summary>
        /// Shared by every caller in the process; entries are matched by exact, case-sensitive
        /// TenantId, and an entry stays in place after its last user logs out.
        /// </summary>
        private static List<LoggedListByTenantId> _LoggedUsersInTenant = new List<LoggedListByTenantId>();
        public static List<LoggedListByTenantId> LoggedUsersInTenant
        {
            get => _LoggedUsersInTenant; set => _LoggedUsersInTenant = value;
        }

        /// <summary>
        /// Example: tenant t1 holds [a]. Login with b gives [a, b] and one LOGIN event, and a
        /// second Login with b changes nothing and records no event.
        /// </summary>
        public static void Login(string id, string tenantId, String email, string ipAddress)
        {
            LoggedListByTenantId current = LoggedUsersInTenant.Find(c => c.TenantId.Equals(tenantId));

            if (current != null)
            {
                log.Debug("FOUND");
                // Emails are compared with Equals, so a differently cased email counts as a
                // separate user.
                var found = current.Users.Find(u => u.Equals(email));

                if (found == null)
                {
                    current.Users.Add(email);
                    // SAVING Login event
                    try
                    {
                        // The fixed bot address is still added to the list and counts toward the
                        // tenant's total, but it gets no login event.
                        if (!email.Equals("chatbot@bot.example"))
                        {
                            ConsoleEvent evt = new ConsoleEvent()
                            {
                                origin = "NA",
                                EventName = EventName.LOGIN.ToString(),
                                StartTime = DateTime.UtcNow,
                                Type = EventType.EVENT,
                                OperatorId = id,
                                Ip = ipAddress
                            };
                            ConsoleEventModel.GetInstance().AddConsoleEvent(evt, tenantId);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Event storage failures are logged and swallowed, so the user stays
                        // listed as logged in even when the event is lost.
                        log.Error("Error saving Login event: " + ex);
                    }
                }
            }
            else
            {
                // A tenant's first login creates its entry with this email as the only user, then
                // records the event the same way as the branch above.
                current = new LoggedListByTenantId
                {
                    TenantId = tenantId,
                    Users = new List<string>() { email }
                };
                log.Debug("NOT FOUND");
                LoggedUsersInTenant.Add(current);
                // SAVING Login event
                try
                {
                    if (!email.Equals("chatbot@bot.example"))
                    {
                        ConsoleEvent evt = new ConsoleEvent()
                        {
                            origin = "NA",
                            EventName = EventName.LOGIN.ToString(),
                            StartTime = DateTime.UtcNow,
                            Type = EventType.EVENT,
                            OperatorId = id,
                            Ip = ipAddress
                        };
                        log.Debug("Saving Login event");
                        ConsoleEventModel.GetInstance().AddConsoleEvent(evt, tenantId);
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Error saving Login event: " + ex);
                }
            }
        }

        /// <summary>
        /// Records a LOGOUT event whenever the tenant has an entry, even if the email was not
        /// listed. Unlike Login, there is no try/catch here, so a storage error reaches the caller
        /// after the email is already removed.
        /// </summary>
        public static void Loggedout(string id, string tenantId, String email, string ipAddress)
        {
            LoggedListByTenantId current = LoggedUsersInTenant.Find(c => c.TenantId.Equals(tenantId));


            if (current != null)
            {
                // List.Remove drops the first matching email and simply returns false when the
                // email is absent.
                current.Users.Remove(email);
                // SAVING Logout event
                ConsoleEvent evt = new ConsoleEvent()
                {
                    origin = "NA",
                    EventName = EventName.LOGOUT.ToString(),
                    StartTime = DateTime.UtcNow,
                    Type = EventType.EVENT,
                    OperatorId = id,
                    Ip = ipAddress
                };
                log.Debug("Saving Logout event");
                ConsoleEventModel.GetInstance().AddConsoleEvent(evt, tenantId);
            }

        }

        /// <summary>
        /// Returns 0 both for an unknown tenant and for a tenant whose users have all logged out.
        /// </summary>
        public static int CurrentLoggedSizeByTenantId(String tenantId)
        {
            LoggedListByTenantId current = LoggedUsersInTenant.Find(c => c.TenantId.Equals(tenantId));

            if (current != null)
            {
                return current.Users.Count;
            }
            return 0;
        }

        /// <summary>
        /// True only when the tenant has an entry containing this exact email; the list is read
        /// without being changed.
        /// </summary>
        public static bool isCurrentEmailUsingLicense(String tenantId, String email)
        {

            bool result = false;
            LoggedListByTenantId current = LoggedUsersInTenant.Find(c => c.TenantId.Equals(tenantId));

            if (current != null)
            {
                // SE CONTIENE EL USUARIO EN LA LISTA DE USUARIOS LOGUEADOS
                String isUsed = current.Users.Find(u => u.Equals(email));
                if (isUsed != null)
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Replaces the list rather than clearing it, so a reference obtained earlier through
        /// LoggedUsersInTenant keeps the old entries.
        /// </summary>
        public static void Clean()
        {
            LoggedUsersInTenant = new List<LoggedListByTenantId>();
        }
    }
}
