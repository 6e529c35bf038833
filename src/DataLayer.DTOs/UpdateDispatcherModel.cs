using DataLayer.Data;

namespace DataLayer.DTOs
{
    /// <summary>Data model used for updating dispatcher.</summary>
    public class UpdateDispatcherModel : CreateDispatcherModel
    {
        /// <summary>Gets or sets dispatcher ID.</summary>
        public int id { get; set; }

        /// <summary>Updates the given dispatcher entity with the proper values from this model.</summary>
        /// <param name="dispatcher">Dispatcher entity to update.</param>
        public void Update (Channel dispatcher)
        {
            // A new encryptor is created on every call.
            var encryptor = new Chime.Utils.SimplerAES();

            dispatcher.URI = sip;
            dispatcher.Description = description;
            dispatcher.DispatcherTypeID = accountType;
            dispatcher.ChannelTypesID = (int)platformType;
            dispatcher.ServerFQDN = server;
            dispatcher.Username = username;
            // Password is always overwritten with the encrypted form of this model's value, so the
            // model must carry the plain password on every update.
            dispatcher.Password = encryptor.Encrypt(password);
            dispatcher.Domain = domain;
            dispatcher.IsVerified = isVerified;
            // The email field is stored in ConnectionInfo. The id property is not applied to the
            // entity.
            dispatcher.ConnectionInfo = email;
        }
    }
}
