# Stands in for the sign-in check of Google's CalDAV server (a host service), for a Radicale that
# stands in for that server. Google takes "Authorization: Bearer <token>"; Radicale reads only
# Basic credentials, takes anything else as anonymous, and refuses anonymous discovery (it asks
# for current-user-principal). This replacement lets any bearer request in as the user "google"
# and any Basic user name with any password. Use with [auth] type = bearer_auth and this folder
# on PYTHONPATH, beside rights that let every user read and write.
from radicale.auth import none


class Auth(none.Auth):
    def get_external_login(self, environ):
        bearer = environ.get("HTTP_AUTHORIZATION", "").startswith("Bearer ")
        return ("google", "") if bearer else ()
