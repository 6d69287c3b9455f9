// Stand-in for the phone's push service (package com.google.android.gsf), a server that is not rebuilt: it answers an
// app's registration request (com.google.android.c2dm.intent.REGISTER) as the service does, with a
// com.google.android.c2dm.intent.REGISTRATION broadcast carrying a registration id that it makes up for the install.
using System;
using System.Security.Cryptography;

namespace Android.Content
{
    static class PushService
    {
        public const string Package = "com.google.android.gsf";

        // Made up once, when the phone starts; each registration of the app gets it.
        static readonly string registrationId = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

        public static void Handle(Context context, Intent request)
        {
            if (request.Action == "com.google.android.c2dm.intent.REGISTER")
            {
                context.SendBroadcast(new Intent("com.google.android.c2dm.intent.REGISTRATION").PutExtra("registration_id", registrationId));
            }
        }
    }
}
