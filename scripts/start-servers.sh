#!/usr/bin/env bash
# Starts the two servers that the migration talks to, on this machine:
# - WordPress, the real one from Debian's package, as a fresh, empty blog on 127.0.0.1:8080
#   (admin user "admin", password "admin-password");
# - the SharePoint Lists stand-in from stubs/, serving the sites under the data folder given
#   as the first argument (tests/data by default) on 127.0.0.1:8081.
set -euo pipefail
cd "$(dirname "$0")/.."
data=$(realpath "${1:-tests/data}")

# WordPress: MariaDB with a fresh database and user, Debian's config, wp_install, php -S.
service mariadb start >/dev/null
mysql -e "DROP DATABASE IF EXISTS wordpress; CREATE DATABASE wordpress;
  CREATE USER IF NOT EXISTS 'wordpress'@'localhost' IDENTIFIED BY 'wordpress';
  GRANT ALL ON wordpress.* TO 'wordpress'@'localhost'; FLUSH PRIVILEGES;"
cat > /etc/wordpress/config-default.php <<'PHP'
<?php
define('DB_NAME', 'wordpress');
define('DB_USER', 'wordpress');
define('DB_PASSWORD', 'wordpress');
define('DB_HOST', 'localhost');
define('WP_CONTENT_DIR', '/usr/share/wordpress/wp-content');
define('DISABLE_WP_CRON', true);
PHP
rm -rf /usr/share/wordpress/wp-content/uploads
php -r '
$_SERVER["HTTP_HOST"] = "127.0.0.1:8080";
define("WP_INSTALLING", true);
require "/usr/share/wordpress/wp-load.php";
function wp_new_blog_notification() {}
require ABSPATH . "wp-admin/includes/upgrade.php";
wp_install("Migration", "admin", "admin@example.com", true, "", "admin-password");
update_option("siteurl", "http://127.0.0.1:8080");
update_option("home", "http://127.0.0.1:8080");
' >/dev/null
pkill -f "php -S 127.0.0.1:8080" || true
nohup php -S 127.0.0.1:8080 -t /usr/share/wordpress >/tmp/wordpress.log 2>&1 &

# SharePoint Lists stand-in.
dotnet build stubs/SharePointLists/SharePointLists.csproj -nologo -v q >/dev/null
pkill -f "SharePointLists.exe" || true
nohup mono stubs/SharePointLists/bin/Debug/net48/SharePointLists.exe "$data" >/tmp/sharepoint.log 2>&1 &

for i in $(seq 60); do
  if curl -sf -d '<?xml version="1.0"?><methodCall><methodName>demo.sayHello</methodName></methodCall>' http://127.0.0.1:8080/xmlrpc.php >/dev/null &&
     curl -s -o /dev/null http://127.0.0.1:8081/; then
    exit 0
  fi
  sleep 1
done
echo "The servers did not answer." >&2
exit 1
