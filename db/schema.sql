-- Every schema, table and view that the program reads or writes (MariaDB).
-- Loaded by .ci/run, by the start command and by the tests' setup; it may be loaded again at any time.
CREATE DATABASE IF NOT EXISTS kdcbilling;
CREATE DATABASE IF NOT EXISTS billing;
CREATE DATABASE IF NOT EXISTS telbelia_global;
CREATE USER IF NOT EXISTS 'billing'@'localhost' IDENTIFIED BY 'billing';
GRANT ALL PRIVILEGES ON *.* TO 'billing'@'localhost' WITH GRANT OPTION;

-- == framework ==

-- == remittances, RA errors, eligibility, statistics ==

-- == service lines ==

-- == claims, credentials, tasks ==
