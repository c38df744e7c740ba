INSERT INTO sys_users (id, login, home) VALUES (1, 'webexample', '/var/www/vhosts/example.com'), (2, 'webshop', '/var/www/vhosts/example.net');
INSERT INTO domains (id, name) VALUES (1, 'example.com'), (2, 'example.net');
INSERT INTO hosting (dom_id, sys_user_id, www_root) VALUES (1, 1, '/var/www/vhosts/example.com/httpdocs'), (2, 2, '/var/www/vhosts/example.net/httpdocs');
INSERT INTO mail (dom_id, mail_name) VALUES (1, 'info'), (1, 'office');
