CREATE TABLE private_messages (msg_id INTEGER PRIMARY KEY, msg_to TEXT, msg_from TEXT, msg_channel TEXT, msg_data TEXT, msg_date DATETIME, msg_read INTEGER, msg_forwarded INTEGER);
