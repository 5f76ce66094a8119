#!/bin/bash
# Starts the local MariaDB the MySQL paths are tried against, with the user the tests connect as
# (gardeto:gardeto@127.0.0.1:3306).
set -e
service mariadb start > /dev/null || service mysql start > /dev/null
for host in localhost 127.0.0.1; do
    mysql -uroot -e "CREATE USER IF NOT EXISTS 'gardeto'@'$host' IDENTIFIED BY 'gardeto'; GRANT ALL ON *.* TO 'gardeto'@'$host';"
done
