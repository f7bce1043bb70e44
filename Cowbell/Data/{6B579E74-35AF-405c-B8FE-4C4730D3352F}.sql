CREATE TABLE reminders (rem_id INTEGER PRIMARY KEY, rem_user TEXT, rem_time TEXT, rem_reminder TEXT, rem_channel TEXT);
