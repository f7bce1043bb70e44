CREATE TABLE accounts (acc_id INTEGER PRIMARY KEY, acc_name TEXT, acc_password TEXT, acc_host TEXT, acc_created DATETIME, acc_level INTEGER, acc_email TEXT);
CREATE TABLE channel_levels (chl_id INTEGER PRIMARY KEY, chl_channel TEXT, chl_account INTEGER, chl_level INTEGER);
